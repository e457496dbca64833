/*
 * Runs a single-window clinic manager in WPF: a sidebar picks a module, and ShowModule rebuilds
 * the content area from scratch out of the in-memory store on every visit. Each view builder
 * creates its controls through AddInput, AddCombo and Action, registering inputs by key in _inputs
 * so click handlers can read them back with Value; list views also publish their DataGrid as
 * _activeGrid for the selection-based buttons. Handlers that change data follow one order: license
 * check, input validation, change to _store, AddEvent, SaveStore, then ShowModule to redraw. The
 * store is read once from a JSON file when the window loads and written back whole on each save.
 * Access is gated by _licenseUnlocked, which comes from the local SafirLicense check, while the
 * API client only supplies status text and the device ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using SafirLicenseCore;
using Safir.Shared;
using Path = System.IO.Path;

namespace RenmeVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// AppName is the key passed to SafirLicense.HasUsableLicense and the caption of the message
    /// boxes; AppVersion is sent with each API call and printed into the generated HTML pages.
    /// </summary>
    private const string AppName = "RenmeVio";
    private const string AppVersion = "2.6.2";

    /// <summary>
    /// Both files sit beside the executable under AppContext.BaseDirectory; the data file is
    /// rewritten whole on each save, and the backup file is overwritten by a copy of the data file
    /// on each successful load.
    /// </summary>
    private readonly string _dataPath = Path.Combine(AppContext.BaseDirectory, "renmevio.json");
    private readonly string _backupPath = Path.Combine(AppContext.BaseDirectory, "renmevio_backup.json");
    /// <summary>
    /// Indented output keeps the data file readable by hand; case-insensitive names let the loader
    /// accept property names in any letter case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly RenmeVioApiClient _apiClient = new();
    /// <summary>
    /// The one store all views read from; LoadStore replaces it, and the click handlers mutate it
    /// in place.
    /// </summary>
    private RenmeVioStore _store = new();
    /// <summary>
    /// Set only by a failed load; once true, every SaveStore call refuses to write for the rest of
    /// the session.
    /// </summary>
    private bool _storeLoadFailed;
    private string _currentModule = "Dashboard";
    /// <summary>
    /// The DataGrid of the current view whose SelectedItem the delete and session buttons read;
    /// ShowModule resets it to null before building, so in a view without its own grid those
    /// handlers find no selection and do nothing.
    /// </summary>
    private DataGrid? _activeGrid;
    /// <summary>
    /// Maps a field key to an input control of the current view; Value and FillPlanFields look
    /// controls up here. It is cleared on each view switch, so keys such as "PatientId", "Notes" or
    /// "Phone" can be reused between views.
    /// </summary>
    private readonly Dictionary<string, Control> _inputs = new();
    /// <summary>
    /// Drives every lock check in the window; only SetLicenseState writes it.
    /// </summary>
    private bool _licenseUnlocked;

    public MainWindow()
    {
        // A failure while loading the XAML is written to crash_log.txt in the base directory and
        // then rethrown, so the window still fails to open.
        try
        {
            InitializeComponent();
            // Startup work waits for Loaded so the named controls exist. The order matters: the
            // store must load before ShowModule builds a view from it, and the local license check
            // must set _licenseUnlocked before ShowModule chooses between Dashboard and License.
            Loaded += (_, _) => 
            {
                try
                {
                    LoadStore();
                    // Shows the locally computed device ID at once; SyncDeviceWithApiAsync later
                    // replaces it with the ID carried by the API result.
                    TxtDeviceId.Text = "ID: " + SafirLicense.GetDeviceId();
                    // The status text is a placeholder until the API answers; the unlock decision
                    // here already comes from the local license alone.
                    SetLicenseState(SafirLicense.HasUsableLicense(AppName), "Lisans kontrol ediliyor...");
                    ShowModule(_licenseUnlocked ? "Dashboard" : "License");
                    // Started without awaiting so the window is usable while the API call runs.
                    _ = SyncDeviceWithApiAsync();
                }
                catch (Exception ex)
                {
                    // Overwrites any earlier crash log with this error, then rethrows it.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"), "MainWindow_Loaded error: " + ex.ToString());
                    throw;
                }
            };
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"), "MainWindow_Constructor error: " + ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Registers the device with the API and asks for verification, then updates the device ID and
    /// the license status through the Dispatcher. When the local license is still unusable
    /// afterward it forces the License view; an unlocked user stays on the current view.
    /// </summary>
    private async Task SyncDeviceWithApiAsync()
    {
        var result = await _apiClient.RegisterAndVerifyAsync(AppVersion);
        await Dispatcher.InvokeAsync(() =>
        {
            TxtDeviceId.Text = "ID: " + result.DeviceId;
            SetLicenseStateFromApiResult(result);
            if (!_licenseUnlocked)
            {
                ShowModule("License");
            }
        });
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Maps the clicked button, compared by reference, to a module key; any sender not listed,
        // BtnLicense included, falls through to "License".
        string module =
            sender == BtnDashboard ? "Dashboard"
            : sender == BtnPatients ? "Patients"
            : sender == BtnNewPatient ? "NewPatient"
            : sender == BtnMeasurements ? "Measurements"
            : sender == BtnDietPlans ? "DietPlans"
            : sender == BtnFoods ? "Foods"
            : sender == BtnAppointments ? "Appointments"
            : sender == BtnReminders ? "Reminders"
            : sender == BtnPayments ? "Payments"
            : sender == BtnReports ? "Reports"
            : sender == BtnEvents ? "Events"
            : sender == BtnSettings ? "Settings"
            : sender == BtnDeveloper ? "Developer"
            : "License";

        ShowModule(module);
    }

    private void ShowModule(string module)
    {
        // While locked, only License and Developer can be reached; any other request is redirected
        // and the user is told why on each attempt.
        if (!_licenseUnlocked && module != "License" && module != "Developer")
        {
            module = "License";
            MessageBox.Show(
                "Programı kullanmak için lisans anahtarı girin veya 15 günlük denemeyi başlatın.",
                AppName);
        }

        // Records the module after the lock check has possibly replaced it, so it names the view
        // actually shown.
        _currentModule = module;

        // Every sidebar button loses its marker first, so the "Active" tag moves to the current
        // button instead of piling up.
        foreach (var button in new[] { BtnDashboard, BtnPatients, BtnNewPatient, BtnMeasurements, BtnDietPlans, BtnFoods, BtnAppointments, BtnReminders, BtnPayments, BtnReports, BtnEvents, BtnSettings, BtnDeveloper, BtnLicense })
        {
            if (button != null)
                button.Tag = null;
        }

        var currentButton = ButtonFor(module);
        if (currentButton != null)
        {
            currentButton.Tag = "Active";
        }

        TxtPageTitle.Text = TitleFor(module);
        TxtPageSubtitle.Text = SubtitleFor(module);
        // Inputs and the active grid belong to the previous view; clearing them before the builder
        // runs means Value reads only controls of the view being shown, and a stale grid selection
        // can no longer be deleted.
        _inputs.Clear();
        _activeGrid = null;

        // Each visit builds a fresh view from _store, which is how handlers refresh the screen:
        // they change the store, save, and call ShowModule again. An unknown key builds the
        // dashboard.
        ViewHost.Content = module switch
        {
            "Dashboard" => BuildDashboardView(),
            "Patients" => BuildPatientsView(),
            "NewPatient" => BuildNewPatientView(),
            "Measurements" => BuildMeasurementsView(),
            "DietPlans" => BuildDietPlansView(),
            "Foods" => BuildFoodsView(),
            "Appointments" => BuildAppointmentsView(),
            "Reminders" => BuildRemindersView(),
            "Payments" => BuildPaymentsView(),
            "Reports" => BuildReportsView(),
            "Events" => BuildEventsView(),
            "Settings" => BuildSettingsView(),
            "License" => BuildLicenseView(),
            "Developer" => BuildDeveloperView(),
            _ => BuildDashboardView()
        };
        RefreshSidebar();
    }

    /// <summary>
    /// Sets the lock flag and the status line together. The text gets " | Sistem Aktif" when
    /// unlocked or " | Kilitli" when locked; the colour has three cases: unlocked, locked with the
    /// API reachable, and locked without it.
    /// </summary>
    private void SetLicenseState(bool unlocked, string status, bool apiConnected = false)
    {
        _licenseUnlocked = unlocked;
        TxtApiStatus.Text = unlocked ? status + " | Sistem Aktif" : status + " | Kilitli";
        TxtApiStatus.Foreground = unlocked ? Brush("#10B981") : Brush(apiConnected ? "#F59E0B" : "#EF4444");
        RefreshSidebar();
    }

    /// <summary>
    /// The unlock decision comes from SafirLicense.HasUsableLicense, not from the API:
    /// result.LicenseActive only changes the message. If the server reports an active license while
    /// no usable license exists locally, the status reads result.Status + " | Lokal kayıt gerekli"
    /// and the window stays locked; result.Connected only picks the locked colour.
    /// </summary>
    private void SetLicenseStateFromApiResult(SafirApiPingResult result)
    {
        var localUnlocked = SafirLicense.HasUsableLicense(AppName);
        var status = result.LicenseActive && !localUnlocked
            ? result.Status + " | Lokal kayıt gerekli"
            : result.Status;
        SetLicenseState(localUnlocked, status, result.Connected);
    }

    /// <summary>
    /// Guard called first by every handler that changes the store; when locked it switches to the
    /// License view before showing the message and returns false so the handler stops.
    /// </summary>
    private bool EnsureLicensedForAction()
    {
        if (_licenseUnlocked)
        {
            return true;
        }

        ShowModule("License");
        MessageBox.Show("Bu işlem için lisans veya 15 günlük deneme kaydı gerekli.", AppName);
        return false;
    }

    /// <summary>
    /// Returns the sidebar button for a module key; unknown keys map to BtnLicense.
    /// </summary>
    private Button? ButtonFor(string module)
    {
        return module switch
        {
            "Dashboard" => BtnDashboard,
            "Patients" => BtnPatients,
            "NewPatient" => BtnNewPatient,
            "Measurements" => BtnMeasurements,
            "DietPlans" => BtnDietPlans,
            "Foods" => BtnFoods,
            "Appointments" => BtnAppointments,
            "Reminders" => BtnReminders,
            "Payments" => BtnPayments,
            "Reports" => BtnReports,
            "Events" => BtnEvents,
            "Settings" => BtnSettings,
            "Developer" => BtnDeveloper,
            "License" => BtnLicense,
            _ => BtnLicense
        };
    }

    /// <summary>
    /// Page title per module key; any key not listed gets the license title.
    /// </summary>
    private string TitleFor(string module) => module switch
    {
        "Dashboard" => "Dashboard",
        "Patients" => "Kayıtlı Danışanlar",
        "NewPatient" => "Yeni Danışan Ekle",
        "Measurements" => "Ölçüm Takibi",
        "DietPlans" => "Diyet Listeleri",
        "Foods" => "Besin Veritabanı",
        "Appointments" => "Randevu Takvimi",
        "Reminders" => "Hatırlatmalar",
        "Payments" => "Ödemeler & Paketler",
        "Reports" => "Klinik Raporları",
        "Events" => "Sistem Logları",
        "Settings" => "Klinik Ayarları",
        "Developer" => "Geliştirici",
        _ => "Lisans Durumu"
    };

    /// <summary>
    /// Subtitle per module key, with the same fallback to the license text.
    /// </summary>
    private string SubtitleFor(string module) => module switch
    {
        "Dashboard" => "Klinik genel özeti",
        "Patients" => "Tüm danışan listesi ve yönetimi",
        "NewPatient" => "Sisteme yeni danışan kaydı oluşturun",
        "Measurements" => "Vücut analizi ve gelişim grafikleri",
        "DietPlans" => "Özel beslenme programı hazırlama",
        "Foods" => "Kalori ve makro değerleri veritabanı",
        "Appointments" => "Klinik randevuları ve görüşmeler",
        "Reminders" => "Otomatik bildirimler",
        "Payments" => "Finansal takip ve seans hakları",
        "Reports" => "Danışan başarı oranları ve istatistikler",
        "Events" => "Kullanıcı işlem geçmişi",
        "Settings" => "Firma bilgileri ve temel tercihler",
        "Developer" => "Geliştirici bilgileri, lisans sahibi ve iletişim kanalları",
        _ => "Modül erişim yetkileri"
    };

    private UIElement BuildDashboardView()
    {
        // The shell's top row holds the four counters and its star row holds the two grids below.
        var root = ModuleShell();
        var metrics = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 18) };
        metrics.Children.Add(MetricCard("Toplam Danışan", _store.Patients.Count.ToString(), "#38BDF8"));
        // Counts appointments whose Date string equals today formatted as yyyy-MM-dd, so a date
        // typed in any other format is not counted as today.
        metrics.Children.Add(MetricCard("Bugünkü Randevu", _store.Appointments.Count(x => x.Date == DateTime.Now.ToString("yyyy-MM-dd")).ToString(), "#F59E0B"));
        metrics.Children.Add(MetricCard("Diyet Listesi", _store.DietPlans.Count.ToString(), "#10B981"));
        var totalPaid = _store.Payments.Sum(x => x.PaidAmount);
        // "C2" formats the summed PaidAmount as currency in the current culture with two decimals.
        metrics.Children.Add(MetricCard("Kasa Geliri", totalPaid.ToString("C2"), "#34D399"));
        root.Children.Add(metrics);

        // Two equal star columns: today's appointments on the left, the ten newest measurements on
        // the right.
        var lower = new Grid();
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var apptBox = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        apptBox.Children.Add(new TextBlock { Text = "Bugünkü Randevular", Foreground = Brush("#BBF7D0"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Today's appointments are ordered by Time as text, which sorts correctly for zero-padded
        // "HH:mm" values such as "09:00" before "14:00".
        var todaysAppts = _store.Appointments.Where(x => x.Date == today).OrderBy(x => x.Time).ToList();
        apptBox.Children.Add(DataGridFor(todaysAppts));
        lower.Children.Add(Card(apptBox, 0));

        var measurementBox = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        measurementBox.Children.Add(new TextBlock { Text = "Son Vücut Analizleri", Foreground = Brush("#38BDF8"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        // Newest first by Id, limited to ten rows.
        var recentMeasurements = _store.Measurements.OrderByDescending(x => x.Id).Take(10).ToList();
        measurementBox.Children.Add(DataGridFor(recentMeasurements));
        var measurementBorder = Card(measurementBox, 0);
        Grid.SetColumn(measurementBorder, 1);
        lower.Children.Add(measurementBorder);
        // Row 1 of the shell is the star-sized row, so the grids take the remaining height.
        Grid.SetRow(lower, 1);
        root.Children.Add(lower);

        return root;
    }

    private UIElement BuildPatientsView()
    {
        var root = ModuleShell();
        var actions = new WrapPanel();
        // Removes only the selected Patient entry after confirmation; measurements, plans,
        // appointments, payments and reminders that point to its PatientId stay in the store.
        actions.Children.Add(Action("Seçili Danışanı Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is Patient patient)
            {
                if (MessageBox.Show($"'{patient.FullName}' silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _store.Patients.Remove(patient);
                    AddEvent("Danışan Silme", patient.FullName);
                    SaveStore();
                    ShowModule("Patients");
                }
            }
        }, "#EF4444"));
        root.Children.Add(Card(actions, 0));

        // Bound to the live _store.Patients list, so the selected item is the stored Patient
        // object that Remove needs.
        _activeGrid = DataGridFor(_store.Patients);
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildNewPatientView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        // Each key here is read back by Value in the save handler; each label also serves as
        // placeholder text.
        AddInput(form, "FullName", "Ad Soyad", width: 250);
        AddInput(form, "Phone", "Telefon", width: 150);
        AddInput(form, "Email", "E-posta", width: 200);
        AddInput(form, "Age", "Yaş", width: 80);
        // Combos preselect their first option, so Gender and DietType are not empty when saved.
        AddCombo(form, "Gender", "Cinsiyet", width: 100, "Kadın", "Erkek");
        AddInput(form, "Height", "Boy (cm)", width: 100);
        AddInput(form, "StartWeight", "Başlangıç Kilosu (kg)", width: 160);
        AddInput(form, "TargetWeight", "Hedef Kilo (kg)", width: 140);
        AddCombo(form, "DietType", "Diyet Tipi", width: 160, "Kilo Verme", "Kilo Alma", "Koruma", "Sporcu", "Gebelik");
        AddInput(form, "Occupation", "Meslek", width: 160);
        AddCombo(form, "ActivityLevel", "Aktivite Seviyesi", width: 180, "Hareketsiz", "Hafif Aktif", "Orta Aktif", "Çok Aktif");
        AddInput(form, "Diseases", "Kronik Hastalıklar", width: 240);
        AddInput(form, "Allergies", "Alerjiler", width: 200);
        AddInput(form, "Medications", "Kullanılan İlaçlar", width: 240);
        AddInput(form, "Notes", "Ek Notlar", width: 300);
        // A 1100-wide transparent Separator fills a whole WrapPanel line, pushing the next control
        // onto a new row.
        form.Children.Add(new Separator { Width = 1100, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });
        form.Children.Add(Action("Danışanı Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var name = Value("FullName");
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Ad Soyad zorunludur.", AppName);
                return;
            }

            // Numeric fields parse in the current culture; text that fails to parse, including an
            // empty field, leaves 0 instead of stopping the save.
            double.TryParse(Value("Height"), out var height);
            double.TryParse(Value("StartWeight"), out var start);
            double.TryParse(Value("TargetWeight"), out var target);
            int.TryParse(Value("Age"), out var age);

            // The Id also passes every PatientId still held by a deleted patient's records, so a
            // new patient never takes over those records.
            var patientId = _store.Measurements.Select(x => x.PatientId).Concat(_store.DietPlans.Select(x => x.PatientId)).Concat(_store.Appointments.Select(x => x.PatientId))
                .Concat(_store.Payments.Select(x => x.PatientId)).Concat(_store.Reminders.Select(x => x.PatientId)).Append(NextId(_store.Patients) - 1).Max() + 1;
            // With patients holding Ids 1 and 2 and a payment still pointing to a removed patient
            // 5, the candidates are 5 and NextId − 1 = 2, so the new Id is 6. PatientNo then joins
            // "PAT-", today's yyMMdd and the Id padded to three digits, "006" here; Ids above 999
            // keep all their digits.
            var patient = new Patient
            {
                Id = patientId,
                PatientNo = "PAT-" + DateTime.Now.ToString("yyMMdd") + patientId.ToString("D3"),
                FullName = name,
                Phone = Value("Phone"),
                Email = Value("Email"),
                Age = age,
                Gender = Value("Gender"),
                Height = height,
                StartWeight = start,
                TargetWeight = target,
                DietType = Value("DietType"),
                Occupation = Value("Occupation"),
                ActivityLevel = Value("ActivityLevel"),
                Diseases = Value("Diseases"),
                Allergies = Value("Allergies"),
                Medications = Value("Medications"),
                Notes = Value("Notes")
            };

            // The patient is added before saving; if SaveStore fails the record still lives in
            // memory for this session and the view still switches, only the success message is
            // skipped.
            _store.Patients.Add(patient);
            AddEvent("Danışan Kaydı", patient.FullName);
            if (SaveStore())
                MessageBox.Show("Danışan başarıyla kaydedildi.", AppName);
            ShowModule("Patients");
        }));
        root.Children.Add(Card(form, 0));
        return root;
    }

    private UIElement BuildMeasurementsView()
    {
        var root = ModuleShell();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

        var left = new WrapPanel { Margin = new Thickness(0, 0, 10, 0) };
        // Combo items are "Id - FullName" strings; with no patients the combo is empty and Value
        // returns "", which the first check in the handler catches.
        AddCombo(left, "PatientId", "Danışan Seç", 250, _store.Patients.Select(x => $"{x.Id} - {x.FullName}").ToArray());
        AddInput(left, "Weight", "Kilo (kg)", width: 100);
        AddInput(left, "FatRatio", "Yağ Oranı (%)", width: 110);
        AddInput(left, "MuscleRatio", "Kas Oranı (%)", width: 110);
        AddInput(left, "WaterRatio", "Su Oranı (%)", width: 110);
        AddInput(left, "Waist", "Bel (cm)", width: 90);
        AddInput(left, "Hip", "Kalça (cm)", width: 90);
        AddInput(left, "Chest", "Göğüs (cm)", width: 90);
        AddInput(left, "Arm", "Kol Çevresi (cm)", width: 120);
        AddInput(left, "Notes", "Ölçüm Notları", width: 250);
        left.Children.Add(new Separator { Width = 500, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });
        left.Children.Add(Action("Ölçüm Ekle", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var selectedPatient = Value("PatientId");
            if (string.IsNullOrWhiteSpace(selectedPatient))
            {
                MessageBox.Show("Önce danışan seçin.", AppName);
                return;
            }

            // The Id is the text before the first dash, so "12 - name" yields "12"; anything that
            // is not a whole number there is refused.
            if (!int.TryParse(selectedPatient.Split('-')[0].Trim(), out var patientId))
            {
                MessageBox.Show("Geçersiz danışan seçimi.", AppName);
                return;
            }

            // The parsed Id is looked up again because the combo only holds text, not the Patient
            // object.
            var patient = _store.Patients.FirstOrDefault(x => x.Id == patientId);
            if (patient == null)
            {
                MessageBox.Show("Seçilen danışan bulunamadı.", AppName);
                return;
            }
            // Measurement fields that fail to parse are stored as 0.
            double.TryParse(Value("Weight"), out var weight);
            double.TryParse(Value("FatRatio"), out var fat);
            double.TryParse(Value("MuscleRatio"), out var muscle);
            double.TryParse(Value("WaterRatio"), out var water);
            double.TryParse(Value("Waist"), out var waist);
            double.TryParse(Value("Hip"), out var hip);
            double.TryParse(Value("Chest"), out var chest);
            double.TryParse(Value("Arm"), out var arm);
            var notes = Value("Notes");
            // BMI is weight in kg over height in metres squared, rounded to two decimals: 70 kg at
            // 175 cm gives 70 / (1.75 × 1.75) = 70 / 3.0625 = 22.86. A patient with zero height
            // keeps BMI 0.
            double bmi = 0;
            if (patient.Height > 0)
            {
                var heightM = patient.Height / 100.0;
                bmi = Math.Round(weight / (heightM * heightM), 2);
            }

            var measurement = new Measurement
            {
                Id = NextId(_store.Measurements),
                PatientId = patientId,
                PatientName = patient.FullName,
                Weight = weight,
                BMI = bmi,
                FatRatio = fat,
                MuscleRatio = muscle,
                WaterRatio = water,
                Waist = waist,
                Hip = hip,
                Chest = chest,
                Arm = arm,
                Notes = notes
            };

            _store.Measurements.Add(measurement);
            // Recording a measurement also stamps the patient's LastVisit with today's date, so
            // the save below persists both changes.
            patient.LastVisit = DateTime.Now.ToString("yyyy-MM-dd");
            AddEvent("Vücut Analizi", $"{patient.FullName} - {weight} kg");
            SaveStore();
            ShowModule("Measurements");
        }));
        grid.Children.Add(Card(left, 0));

        var chartBox = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        var chartTitle = new TextBlock { Text = "Kilo Değişim Grafiği (kg)", Foreground = Brush("#BBF7D0"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) };
        chartBox.Children.Add(chartTitle);
        // The chart plots every measurement in the store, across all patients, in Id order; the
        // three buttons below swap the plotted field by replacing this container's content.
        var chartContainer = new ContentControl
        {
            Content = DrawBasicChart(_store.Measurements.OrderBy(x => x.Id).Select(x => x.Weight).ToList(), "#10B981")
        };

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        btnRow.Children.Add(Action("Kilo Grafiği", (_, _) =>
        {
            chartTitle.Text = "Kilo Değişim Grafiği (kg)";
            chartContainer.Content = DrawBasicChart(_store.Measurements.OrderBy(x => x.Id).Select(x => x.Weight).ToList(), "#10B981");
        }, "#1E293B"));
        btnRow.Children.Add(Action("BMI Grafiği", (_, _) =>
        {
            chartTitle.Text = "BMI Değişim Grafiği (Vücut Kitle Endeksi)";
            chartContainer.Content = DrawBasicChart(_store.Measurements.OrderBy(x => x.Id).Select(x => x.BMI).ToList(), "#38BDF8");
        }, "#1E293B"));
        btnRow.Children.Add(Action("Yağ Oranı Grafiği", (_, _) =>
        {
            chartTitle.Text = "Yağ Oranı Değişim Grafiği (%)";
            chartContainer.Content = DrawBasicChart(_store.Measurements.OrderBy(x => x.Id).Select(x => x.FatRatio).ToList(), "#F59E0B");
        }, "#1E293B"));
        // Restyles the chart buttons after creation; these local values take precedence over the
        // ActionButton style Action applies.
        foreach (var btn in btnRow.Children.OfType<Button>())
        {
            btn.Foreground = Brush("#CBD5E1");
            btn.Height = 28;
            btn.FontSize = 11;
            btn.Margin = new Thickness(0, 0, 6, 0);
        }
        chartBox.Children.Add(btnRow);

        chartBox.Children.Add(chartContainer);

        var chartBorder = Card(chartBox, 0);
        Grid.SetColumn(chartBorder, 1);
        grid.Children.Add(chartBorder);
        root.Children.Add(grid);

        // All measurements newest first; this grid becomes _activeGrid.
        _activeGrid = DataGridFor(_store.Measurements.OrderByDescending(x => x.Id).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    /// <summary>
    /// Fills the diet plan text boxes from a template. Each key is looked up in _inputs, so a field
    /// absent from the current view is skipped; the casts rely on AddInput having created these
    /// controls as TextBoxes. Setting Text also replaces any placeholder, and the calorie number is
    /// written as text into TargetCal.
    /// </summary>
    private void FillPlanFields(string breakfast, string snack1, string lunch, string snack2, string dinner, string night, string restricted, string cheat, string water, int cal)
    {
        if (_inputs.TryGetValue("Breakfast", out var bCtrl)) ((TextBox)bCtrl).Text = breakfast;
        if (_inputs.TryGetValue("Snack1", out var s1Ctrl)) ((TextBox)s1Ctrl).Text = snack1;
        if (_inputs.TryGetValue("Lunch", out var lCtrl)) ((TextBox)lCtrl).Text = lunch;
        if (_inputs.TryGetValue("Snack2", out var s2Ctrl)) ((TextBox)s2Ctrl).Text = snack2;
        if (_inputs.TryGetValue("Dinner", out var dCtrl)) ((TextBox)dCtrl).Text = dinner;
        if (_inputs.TryGetValue("NightSnack", out var nCtrl)) ((TextBox)nCtrl).Text = night;
        if (_inputs.TryGetValue("RestrictedFoods", out var rCtrl)) ((TextBox)rCtrl).Text = restricted;
        if (_inputs.TryGetValue("CheatMeal", out var chCtrl)) ((TextBox)chCtrl).Text = cheat;
        if (_inputs.TryGetValue("WaterGoal", out var wCtrl)) ((TextBox)wCtrl).Text = water;
        if (_inputs.TryGetValue("TargetCal", out var taCtrl)) ((TextBox)taCtrl).Text = cal.ToString();
    }

    private UIElement BuildDietPlansView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddCombo(form, "PatientId", "Danışan Seç", 250, _store.Patients.Select(x => $"{x.Id} - {x.FullName}").ToArray());
        AddInput(form, "PlanName", "Liste Adı (Ör: 1. Hafta)", 200);
        // Default texts prefill the form; TargetCal is later parsed as an int while WaterGoal is
        // stored exactly as typed, e.g. "2.5 Litre".
        AddInput(form, "TargetCal", "Günlük Kalori", 120, "1500");
        AddInput(form, "WaterGoal", "Su Hedefi (Litre)", 140, "2.5 Litre");

        form.Children.Add(new Separator { Width = 1100, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });

        AddInput(form, "Breakfast", "Kahvaltı", width: 360, value: "Yulaf ezmesi, süzme peynir, yumurta, yeşillik");
        AddInput(form, "Snack1", "Ara Öğün 1", width: 360, value: "1 porsiyon meyve, 5 çiğ badem");
        AddInput(form, "Lunch", "Öğle Yemeği", width: 360, value: "Izgara tavuk göğsü (150g), kepekli makarna, bol salata");
        AddInput(form, "Snack2", "Ara Öğün 2", width: 360, value: "Bitki çayı, 2 tam ceviz");
        AddInput(form, "Dinner", "Akşam Yemeği", width: 360, value: "Zeytinyağlı sebze yemeği, 1 kase yoğurt, salata");
        AddInput(form, "NightSnack", "Gece Öğünü (Opsiyonel)", width: 360, value: "Melisa çayı, 1 adet salatalık");
        AddInput(form, "RestrictedFoods", "Yasaklı Besinler", width: 360, value: "Şeker, beyaz un, kızartmalar, asitli içecekler");
        AddInput(form, "CheatMeal", "Serbest Öğün (Ödül)", width: 360, value: "Haftada 1 öğün serbest (Ölçülü)");

        form.Children.Add(new Separator { Width = 1100, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });

        var templateRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        templateRow.Children.Add(new TextBlock
        {
            Text = "Hazır Şablonlar: ",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#94A3B8"),
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = FontWeights.Bold
        });
        // Template buttons only fill the form; nothing is saved until "Listeyi Kaydet" is pressed.
        templateRow.Children.Add(Action("Kilo Verme", (_, _) => FillPlanFields("Yulaf ezmesi, lor peyniri, yeşillik, çay", "1 porsiyon meyve, 5 adet badem", "Izgara tavuk göğsü (150g), bol yeşil salata, ayran", "1 fincan yeşil çay, 2 adet ceviz", "Izgara somon veya sebze yemeği, cacık", "Papatya çayı, 1 adet salatalık", "Şeker, beyaz un, asitli içecekler", "Haftada 1 öğün serbest yemek", "2.5 Litre", 1500), "#1E293B"));
        templateRow.Children.Add(Action("Kilo Alma", (_, _) => FillPlanFields("3 yumurtalı omlet, süzme peynir, tam buğday ekmeği, pekmez", "Fıstık ezmeli muzlu smoothie, ceviz", "Fırında kırmızı et (200g), pirinç pilavı, yoğurt", "Kuru meyve ve kuruyemiş tabağı, tam yağlı süt", "Fırında tavuklu patates, zeytinyağlı barbunya, salata", "1 kase yoğurt, bal, yulaf", "Fast food, işlenmiş şarküteri ürünleri", "Haftada 2 öğün serbest yemek", "3.5 Litre", 3000), "#1E293B"));
        templateRow.Children.Add(Action("Ketojenik", (_, _) => FillPlanFields("Tereyağında çırpılmış 3 yumurta, avokado, pastırma", "Hindistan cevizi yağlı kurşun geçirmez kahve", "Zeytinyağlı ızgara köfte, bol yeşillik ve fındık", "10 adet badem, kereviz sapı", "Fırında somon (derili), kuşkonmaz, zeytinyağlı sos", "Çiğ kabak çekirdeği, bitki çayı", "Tüm tahıllar, şekerler, baklagiller, meyveler", "Yarı-serbest ketojenik tatlı öğünü", "3.0 Litre", 1800), "#1E293B"));
        templateRow.Children.Add(Action("Vegan", (_, _) => FillPlanFields("Chia tohumlu puding, soya sütü, çilek, ceviz", "1 adet elma, 1 avuç kabak çekirdeği", "Nohutlu kinoa salatası, zeytinyağlı sos, maden suyu", "Humus ve havuç dilimleri", "Mercimek köftesi veya tofu sote, zeytinyağlı enginar", "Ihlamur çayı, 5 adet fındık", "Et, süt, yumurta, bal ve hayvansal tüm gıdalar", "Vegan burger veya vegan pizza öğünü", "2.5 Litre", 1600), "#1E293B"));

        // Gives the template buttons a smaller look than the other actions; local values override
        // the style.
        foreach (var btn in templateRow.Children.OfType<Button>())
        {
            btn.Foreground = Brush("#10B981");
            btn.Height = 26;
            btn.FontSize = 10;
            btn.Margin = new Thickness(0, 0, 6, 0);
        }
        form.Children.Add(templateRow);

        form.Children.Add(new Separator { Width = 1100, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });
        form.Children.Add(Action("Listeyi Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var selectedPatient = Value("PatientId");
            if (string.IsNullOrWhiteSpace(selectedPatient))
            {
                MessageBox.Show("Önce danışan seçin.", AppName);
                return;
            }

            if (!int.TryParse(selectedPatient.Split('-')[0].Trim(), out var patientId))
            {
                MessageBox.Show("Geçersiz danışan seçimi.", AppName);
                return;
            }

            var patient = _store.Patients.FirstOrDefault(x => x.Id == patientId);
            if (patient == null)
            {
                MessageBox.Show("Seçilen danışan bulunamadı.", AppName);
                return;
            }
            // TargetCal must be a whole number: "1500" parses, while "1500.5" or words fail and
            // store 0.
            int.TryParse(Value("TargetCal"), out var targetCal);
            var plan = new DietPlan
            {
                Id = NextId(_store.DietPlans),
                PatientId = patientId,
                PatientName = patient.FullName,
                PlanName = Value("PlanName"),
                TargetCalories = targetCal,
                WaterGoal = Value("WaterGoal"),
                Breakfast = Value("Breakfast"),
                Snack1 = Value("Snack1"),
                Lunch = Value("Lunch"),
                Snack2 = Value("Snack2"),
                Dinner = Value("Dinner"),
                NightSnack = Value("NightSnack"),
                RestrictedFoods = Value("RestrictedFoods"),
                CheatMeal = Value("CheatMeal")
            };
            _store.DietPlans.Add(plan);
            AddEvent("Diyet Programı", $"{patient.FullName} - {plan.PlanName}");
            if (SaveStore())
                MessageBox.Show("Diyet listesi başarıyla kaydedildi.", AppName);
            ShowModule("DietPlans");
        }));

        // Deletes the plan selected in the grid after a Yes in the confirmation box.
        form.Children.Add(Action("Seçili Listeyi Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is DietPlan plan)
            {
                if (MessageBox.Show("Liste silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _store.DietPlans.Remove(plan);
                    AddEvent("Diyet Silme", plan.PlanName);
                    SaveStore();
                    ShowModule("DietPlans");
                }
            }
        }, "#EF4444"));

        // Builds a printable HTML page for the selected plan, saves it where the user chooses, and
        // logs the export.
        form.Children.Add(Action("Seçili Listeyi PDF/HTML Yazdır", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is not DietPlan plan)
            {
                MessageBox.Show("Önce yazdırılacak diyeti listeden seçin.", AppName);
                return;
            }

            // Plan fields and clinic settings are interpolated straight into the markup; CSS
            // braces are doubled so the interpolated string keeps them as literal braces, and
            // attributes use single quotes because the verbatim string is delimited by double
            // quotes.
            var html = $@"<html>
<head>
    <meta charset='utf-8'/>
    <title>{plan.PatientName} - Diyet Listesi</title>
    <style>
        body {{ font-family: 'Segoe UI', Arial, sans-serif; background: #fafafa; color: #333; margin: 0; padding: 40px; }}
        .container {{ max-width: 800px; background: #fff; padding: 40px; border-radius: 12px; box-shadow: 0 4px 15px rgba(0,0,0,0.06); margin: 0 auto; border-top: 8px solid #10B981; }}
        .header {{ display: flex; justify-content: space-between; border-bottom: 2px solid #eaeaea; padding-bottom: 20px; margin-bottom: 20px; }}
        .header h1 {{ color: #10B981; margin: 0; font-size: 28px; }}
        .header .clinic-info {{ text-align: right; font-size: 13px; color: #666; }}
        .patient-info {{ background: #f3f4f6; padding: 15px 20px; border-radius: 8px; font-weight: bold; margin-bottom: 25px; display: flex; justify-content: space-between; font-size: 14px; }}
        .meal {{ margin-bottom: 18px; padding-bottom: 12px; border-bottom: 1px dashed #eee; }}
        .meal-title {{ font-weight: bold; color: #0f172a; font-size: 15px; text-transform: uppercase; margin-bottom: 4px; display: flex; align-items: center; gap: 8px; }}
        .meal-title::before {{ content: ''; width: 6px; height: 14px; background: #10B981; border-radius: 2px; display: inline-block; }}
        .meal-desc {{ color: #475569; font-size: 14px; line-height: 1.5; padding-left: 14px; }}
        .footer {{ margin-top: 35px; padding-top: 20px; border-top: 1px solid #eee; text-align: center; font-size: 11px; color: #94a3b8; }}
        .badges {{ display: flex; gap: 15px; margin-top: 20px; }}
        .badge {{ background: #fef3c7; border: 1px solid #fcd34d; color: #d97706; padding: 8px 12px; border-radius: 6px; font-size: 12px; font-weight: bold; flex: 1; }}
        .badge.cheat {{ background: #ecfdf5; border: 1px solid #a7f3d0; color: #059669; }}
    </style>
</head>
<body>
    <div class='container'>
        <div class='header'>
            <div>
                <h1>{_store.Settings.ClinicName}</h1>
                <p style='margin: 4px 0 0 0; color: #666; font-size: 14px;'>{_store.Settings.DietitianName}</p>
            </div>
            <div class='clinic-info'>
                <p style='margin: 0;'>Telefon: {_store.Settings.Phone}</p>
                <p style='margin: 4px 0 0 0;'>Tarih: {DateTime.Now:yyyy-MM-dd HH:mm}</p>
            </div>
        </div>
        
        <div class='patient-info'>
            <span>Danışan: {plan.PatientName}</span>
            <span>Liste: {plan.PlanName}</span>
            <span>Günlük Hedef: {plan.TargetCalories} kcal</span>
        </div>

        <div class='meal'>
            <div class='meal-title'>Kahvaltı</div>
            <div class='meal-desc'>{plan.Breakfast}</div>
        </div>
        <div class='meal'>
            <div class='meal-title'>Ara Öğün 1</div>
            <div class='meal-desc'>{plan.Snack1}</div>
        </div>
        <div class='meal'>
            <div class='meal-title'>Öğle Yemeği</div>
            <div class='meal-desc'>{plan.Lunch}</div>
        </div>
        <div class='meal'>
            <div class='meal-title'>Ara Öğün 2</div>
            <div class='meal-desc'>{plan.Snack2}</div>
        </div>
        <div class='meal'>
            <div class='meal-title'>Akşam Yemeği</div>
            <div class='meal-desc'>{plan.Dinner}</div>
        </div>
        <div class='meal'>
            <div class='meal-title'>Gece Öğünü (Opsiyonel)</div>
            <div class='meal-desc'>{plan.NightSnack}</div>
        </div>

        <div class='badges'>
            <div class='badge'>🚫 Yasaklı Besinler:<br/><span style='font-weight:normal; font-size:11px;'>{plan.RestrictedFoods}</span></div>
            <div class='badge cheat'>🎉 Serbest Öğün (Cheat):<br/><span style='font-weight:normal; font-size:11px;'>{plan.CheatMeal}</span></div>
            <div class='badge cheat' style='background:#e0f2fe; border-color:#bae6fd; color:#0284c7;'>💧 Günlük Su Hedefi:<br/><span style='font-weight:normal; font-size:11px;'>{plan.WaterGoal}</span></div>
        </div>

        <div class='footer'>
            © 2026 {Environment.MachineName} | RenmeVio v{AppVersion} Premium PDF ve Yazdırma Servisi
        </div>
    </div>
</body>
</html>";

            // The suggested file name replaces spaces in the patient name with underscores, so "A
            // B" becomes Diyet_Listesi_A_B.html. Cancelling the dialog leaves the store unchanged.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "HTML rapor (*.html)|*.html", FileName = $"Diyet_Listesi_{plan.PatientName.Replace(" ", "_")}.html" };
            if (dlg.ShowDialog() != true) return;

            // Encoding.UTF8 writes a byte order mark, which together with the meta charset tag
            // keeps Turkish characters readable in browsers.
            File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
            // The export is logged and saved only after the file has been written.
            AddEvent("HTML Diyet Yazdırma", $"{plan.PatientName} için {plan.PlanName} listesi oluşturuldu.");
            SaveStore();
            MessageBox.Show("Diyet listesi HTML olarak kaydedildi! Çift tıklayarak tarayıcınızdan yazdırabilirsiniz:\n" + dlg.FileName, AppName);
        }, "#38BDF8"));

        root.Children.Add(Card(form, 0));

        // Plans newest first by Id; this grid becomes _activeGrid for the delete and print
        // buttons.
        _activeGrid = DataGridFor(_store.DietPlans.OrderByDescending(x => x.Id).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildFoodsView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddInput(form, "Name", "Besin Adı", width: 180);
        AddCombo(form, "Category", "Kategori", width: 130, "Et/Tavuk", "Süt Ürünleri", "Sebze/Meyve", "Tahıl", "Kuruyemiş", "Diğer");
        AddInput(form, "Portion", "Porsiyon", width: 90, value: "100g");
        AddInput(form, "Cal", "Kalori", width: 80, value: "120");
        AddInput(form, "Pro", "Protein (g)", width: 90, value: "10");
        AddInput(form, "Carb", "Karbonhidrat (g)", width: 130, value: "15");
        AddInput(form, "Fat", "Yağ (g)", width: 80, value: "2");
        form.Children.Add(Action("Besin Ekle", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var name = Value("Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Besin adı zorunludur.", AppName);
                return;
            }

            // Calories parse as int and the macros as double; failed parses give 0.
            int.TryParse(Value("Cal"), out var cal);
            double.TryParse(Value("Pro"), out var pro);
            double.TryParse(Value("Carb"), out var carb);
            double.TryParse(Value("Fat"), out var fat);

            var food = new FoodItem
            {
                Id = NextId(_store.Foods),
                Name = name,
                Category = Value("Category"),
                Portion = Value("Portion"),
                Calories = cal,
                Protein = pro,
                Carbs = carb,
                Fat = fat
            };

            _store.Foods.Add(food);
            AddEvent("Besin Ekleme", food.Name);
            SaveStore();
            ShowModule("Foods");
        }));

        form.Children.Add(Action("Seçili Besini Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is FoodItem food)
            {
                if (MessageBox.Show($"'{food.Name}' silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _store.Foods.Remove(food);
                    AddEvent("Besin Silme", food.Name);
                    SaveStore();
                    ShowModule("Foods");
                }
            }
        }, "#EF4444"));
        form.Children.Add(new Separator { Width = 1100, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });
        AddInput(form, "SearchQuery", "Besin Arama...", width: 250);
        root.Children.Add(Card(form, 0));

        // Foods sorted by name; the search handler below later replaces this grid's ItemsSource.
        _activeGrid = DataGridFor(_store.Foods.OrderBy(x => x.Name).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));

        // Search text live-filtering
        if (_inputs.TryGetValue("SearchQuery", out var searchCtrl) && searchCtrl is TextBox searchBox)
        {
            // Lowercases the typed text, treats the placeholder "Besin Arama..." as empty, and
            // keeps foods whose name or category contains it, sorted by name. "süt" matches the
            // category "Süt Ürünleri"; focusing the box clears the placeholder, fires this with an
            // empty query, and shows every food.
            searchBox.TextChanged += (_, _) =>
            {
                var query = searchBox.Text.Trim().ToLower();
                if (query == "besin arama...") query = "";

                var filtered = _store.Foods.Where(x => 
                    x.Name.ToLower().Contains(query) || 
                    x.Category.ToLower().Contains(query)).OrderBy(x => x.Name).ToList();

                // _activeGrid is read when the text changes; while this view is shown it is the
                // food grid created above.
                _activeGrid.ItemsSource = filtered;
            };
        }

        return root;
    }

    private UIElement BuildAppointmentsView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddCombo(form, "PatientId", "Danışan Seç", 250, _store.Patients.Select(x => $"{x.Id} - {x.FullName}").ToArray());
        // Date and Time are free text prefilled with today and "14:00"; their format is not
        // checked.
        AddInput(form, "Date", "Tarih (YYYY-MM-DD)", 150, DateTime.Now.ToString("yyyy-MM-dd"));
        AddInput(form, "Time", "Saat (HH:mm)", 100, "14:00");
        AddCombo(form, "Type", "Randevu Tipi", 150, "İlk Görüşme", "Kontrol", "Ölçüm");
        form.Children.Add(Action("Randevu Oluştur", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var selectedPatient = Value("PatientId");
            if (string.IsNullOrWhiteSpace(selectedPatient))
            {
                MessageBox.Show("Önce danışan seçin.", AppName);
                return;
            }

            if (!int.TryParse(selectedPatient.Split('-')[0].Trim(), out var patientId))
            {
                MessageBox.Show("Geçersiz danışan seçimi.", AppName);
                return;
            }

            var patient = _store.Patients.FirstOrDefault(x => x.Id == patientId);
            if (patient == null)
            {
                MessageBox.Show("Seçilen danışan bulunamadı.", AppName);
                return;
            }
            // The patient's name is copied into the appointment, so the grid and reports show it
            // without a lookup.
            var appt = new Appointment
            {
                Id = NextId(_store.Appointments),
                PatientId = patientId,
                PatientName = patient.FullName,
                Date = Value("Date"),
                Time = Value("Time"),
                Type = Value("Type")
            };
            _store.Appointments.Add(appt);
            AddEvent("Randevu", $"{patient.FullName} - {appt.Date}");
            SaveStore();
            ShowModule("Appointments");
        }));

        form.Children.Add(Action("Seçili Randevuyu Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is Appointment appt)
            {
                if (MessageBox.Show("Randevu silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _store.Appointments.Remove(appt);
                    AddEvent("Randevu İptal", appt.PatientName);
                    SaveStore();
                    ShowModule("Appointments");
                }
            }
        }, "#EF4444"));
        root.Children.Add(Card(form, 0));

        // Newest first by comparing Date and then Time as strings, which is chronological only for
        // zero-padded yyyy-MM-dd and HH:mm values.
        _activeGrid = DataGridFor(_store.Appointments.OrderByDescending(x => x.Date).ThenByDescending(x => x.Time).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildPaymentsView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddCombo(form, "PatientId", "Danışan Seç", 250, _store.Patients.Select(x => $"{x.Id} - {x.FullName}").ToArray());
        AddInput(form, "PackageName", "Paket/Hizmet Adı", width: 200, value: "1 Aylık Diyet Paketi");
        AddInput(form, "Total", "Toplam Tutar", width: 100, value: "1500");
        AddInput(form, "Paid", "Ödenen Tutar", width: 100, value: "1500");
        AddCombo(form, "Method", "Ödeme Tipi", width: 130, "Nakit", "Kredi Kartı", "Havale/EFT");
        AddInput(form, "TotalSessions", "Paket Seansı", width: 100, value: "4");
        AddInput(form, "RemainingSessions", "Kalan Seans", width: 100, value: "4");
        form.Children.Add(Action("Ödeme Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var selectedPatient = Value("PatientId");
            if (string.IsNullOrWhiteSpace(selectedPatient))
            {
                MessageBox.Show("Önce danışan seçin.", AppName);
                return;
            }

            if (!int.TryParse(selectedPatient.Split('-')[0].Trim(), out var patientId))
            {
                MessageBox.Show("Geçersiz danışan seçimi.", AppName);
                return;
            }

            var patient = _store.Patients.FirstOrDefault(x => x.Id == patientId);
            if (patient == null)
            {
                MessageBox.Show("Seçilen danışan bulunamadı.", AppName);
                return;
            }
            // Amounts parse as double in the current culture; reports later treat TotalAmount
            // minus PaidAmount as the amount still owed.
            double.TryParse(Value("Total"), out var total);
            double.TryParse(Value("Paid"), out var paid);
            int.TryParse(Value("TotalSessions"), out var totalSessions);
            int.TryParse(Value("RemainingSessions"), out var remaining);
            var pay = new Payment
            {
                Id = NextId(_store.Payments),
                PatientId = patientId,
                PatientName = patient.FullName,
                PackageName = Value("PackageName"),
                TotalAmount = total,
                PaidAmount = paid,
                PaymentMethod = Value("Method"),
                TotalSessions = totalSessions,
                RemainingSessions = remaining
            };
            _store.Payments.Add(pay);
            AddEvent("Ödeme Tahsilat", $"{patient.FullName} - {paid} TL");
            SaveStore();
            ShowModule("Payments");
        }));

        form.Children.Add(Action("Seçili Ödemeyi Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is Payment pay)
            {
                if (MessageBox.Show("Ödeme silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _store.Payments.Remove(pay);
                    AddEvent("Ödeme İptal", pay.PatientName);
                    SaveStore();
                    ShowModule("Payments");
                }
            }
        }, "#EF4444"));

        // Uses one session of the selected package: RemainingSessions drops by one, e.g. 4 to 3,
        // only while it is above zero, so this button cannot push it below zero. The view is
        // rebuilt before the message, so the grid already shows the new count.
        form.Children.Add(Action("Seansı Kullan (-1)", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is Payment pay)
            {
                if (pay.RemainingSessions > 0)
                {
                    pay.RemainingSessions -= 1;
                    AddEvent("Seans Düşümü", $"{pay.PatientName} seans düşüldü.");
                    SaveStore();
                    ShowModule("Payments");
                    MessageBox.Show($"{pay.PatientName} için 1 seans başarıyla kullanıldı. Kalan seans: {pay.RemainingSessions}", AppName);
                }
                else
                {
                    MessageBox.Show("Bu pakette kullanılabilecek kalan seans yok!", AppName);
                }
            }
        }, "#F59E0B"));

        root.Children.Add(Card(form, 0));

        _activeGrid = DataGridFor(_store.Payments.OrderByDescending(x => x.Id).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildRemindersView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddCombo(form, "PatientId", "Danışan Seç", 250, _store.Patients.Select(x => $"{x.Id} - {x.FullName}").ToArray());
        AddInput(form, "Date", "Tarih (YYYY-MM-DD)", 150, DateTime.Now.ToString("yyyy-MM-dd"));
        AddInput(form, "Time", "Saat (HH:mm)", 100, "09:00");
        AddCombo(form, "Channel", "Kanal", 150, "WhatsApp", "SMS", "E-posta", "Not");
        AddInput(form, "Subject", "Konu", width: 200, value: "Diyet ve Ölçüm Günü");
        AddInput(form, "Message", "Hatırlatma Mesajı", width: 400, value: "Kontrol randevunuzu ve ölçüm gününüzü hatırlatmak isteriz.");
        form.Children.Add(Action("Hatırlatma Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var selectedPatient = Value("PatientId");
            if (string.IsNullOrWhiteSpace(selectedPatient))
            {
                MessageBox.Show("Önce danışan seçin.", AppName);
                return;
            }

            if (!int.TryParse(selectedPatient.Split('-')[0].Trim(), out var patientId))
            {
                MessageBox.Show("Geçersiz danışan seçimi.", AppName);
                return;
            }

            var patient = _store.Patients.FirstOrDefault(x => x.Id == patientId);
            if (patient == null)
            {
                MessageBox.Show("Seçilen danışan bulunamadı.", AppName);
                return;
            }
            // Subject is required here, while Message may be empty.
            if (string.IsNullOrWhiteSpace(Value("Subject")))
            {
                MessageBox.Show("Hatırlatma konusu zorunludur.", AppName);
                return;
            }

            _store.Reminders.Add(new Reminder
            {
                Id = NextId(_store.Reminders),
                PatientId = patientId,
                PatientName = patient.FullName,
                Date = Value("Date"),
                Time = Value("Time"),
                Channel = Value("Channel"),
                Subject = Value("Subject"),
                Message = Value("Message")
            });
            // The form is still on screen, so Value("Subject") returns the same text that was just
            // saved.
            AddEvent("Hatırlatma", $"{patient.FullName} için {Value("Subject")}");
            SaveStore();
            ShowModule("Reminders");
        }));
        form.Children.Add(Action("Seçili Hatırlatmayı Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (_activeGrid?.SelectedItem is not Reminder reminder)
            {
                MessageBox.Show("Silmek için bir hatırlatma seçin.", AppName);
                return;
            }

            if (MessageBox.Show($"'{reminder.Subject}' hatırlatması silinecek. Emin misiniz?", AppName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            _store.Reminders.Remove(reminder);
            AddEvent("Hatırlatma Sil", reminder.Subject);
            SaveStore();
            ShowModule("Reminders");
        }, "#EF4444"));

        // Builds a greeting from the selected reminder's name, date, time and subject plus the
        // clinic name and puts it on the clipboard; this button has no license check and does not
        // touch the store.
        form.Children.Add(Action("WhatsApp Şablonu Kopyala", (_, _) =>
        {
            if (_activeGrid?.SelectedItem is not Reminder reminder)
            {
                MessageBox.Show("Önce listeden bir hatırlatma seçin.", AppName);
                return;
            }

            var message = $"Merhaba {reminder.PatientName},\n\n{reminder.Date} günü saat {reminder.Time} tarihindeki '{reminder.Subject}' konulu randevunuzu ve ölçüm gününüzü hatırlatmak isteriz.\n\nSağlıklı günler dileriz!\n{_store.Settings.ClinicName}";
            Clipboard.SetText(message);
            MessageBox.Show("Mesaj panoya kopyalandı:\n\n" + message, AppName);
        }, "#38BDF8"));
        root.Children.Add(Card(form, 0));

        // Same string-based newest-first ordering as the appointments grid.
        _activeGrid = DataGridFor(_store.Reminders.OrderByDescending(x => x.Date).ThenByDescending(x => x.Time).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildReportsView()
    {
        var root = ModuleShell();
        var buttons = new WrapPanel();
        // SaveStore runs first so the copied file matches memory; if saving is refused, for
        // example after a failed load, no export happens. The copy overwrites an existing file at
        // the chosen path.
        buttons.Children.Add(Action("Veritabanını Dışa Aktar (Yedekle)", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON yedek (*.json)|*.json",
                FileName = $"renmevio_yedek_{DateTime.Now:yyyyMMdd_HHmm}.json"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            if (!SaveStore()) return;
            File.Copy(_dataPath, dlg.FileName, true);
            MessageBox.Show("Yedek oluşturuldu.", AppName);
        }));
        // Writes BuildSummaryCsvContent to the chosen path as UTF-8 with a byte order mark, then
        // logs the export and saves.
        buttons.Children.Add(Action("CSV Rapor Dışa Aktar", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV dosyası (*.csv)|*.csv",
                FileName = $"renmevio-ozet-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            var content = BuildSummaryCsvContent();
            File.WriteAllText(dlg.FileName, content, Encoding.UTF8);
            AddEvent("CSV Rapor", dlg.FileName);
            SaveStore();
            MessageBox.Show("CSV rapor oluşturuldu:\n" + dlg.FileName, AppName);
        }, "#38BDF8"));
        buttons.Children.Add(Action("HTML Klinik Raporu Oluştur", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            // Collected income is the summed PaidAmount; the outstanding sum adds TotalAmount −
            // PaidAmount per payment, so 1500 total with 1000 paid adds 500.
            var totalPayments = _store.Payments.Sum(p => p.PaidAmount);
            var pendingPayments = _store.Payments.Sum(p => p.TotalAmount - p.PaidAmount);
            var todayAppts = _store.Appointments.Count(a => a.Date == DateTime.Now.ToString("yyyy-MM-dd"));
            // One table row for each of the ten appointments with the highest Ids.
            var apptRows = string.Join("", _store.Appointments.OrderByDescending(a => a.Id).Take(10).Select(a => $"<tr><td>{a.PatientName}</td><td>{a.Date}</td><td>{a.Time}</td><td>{a.Type}</td></tr>"));

            var html = $@"<html><head><meta charset='utf-8'/><style>body{{font-family:Segoe UI,sans-serif;padding:40px;background:#0F172A;color:#E2E8F0}}h1{{color:#10B981}}h2{{color:#34D399;margin-top:28px}}table{{border-collapse:collapse;width:100%;margin-top:10px}}th,td{{border:1px solid #334155;padding:8px 12px;text-align:left}}th{{background:#1E293B;color:#94A3B8}}.metric{{display:inline-block;background:#1E293B;border-radius:8px;padding:16px 24px;margin:6px;min-width:140px}}.metric .val{{font-size:28px;font-weight:900;color:#34D399}}.metric .lbl{{font-size:11px;color:#94A3B8;font-weight:700}}</style></head><body><h1>{_store.Settings.ClinicName} — Klinik Raporu</h1><p>Diyetisyen: {_store.Settings.DietitianName} | Tarih: {DateTime.Now:yyyy-MM-dd HH:mm}</p><hr/><div><div class='metric'><div class='lbl'>TOPLAM DANIŞAN</div><div class='val'>{_store.Patients.Count}</div></div><div class='metric'><div class='lbl'>ÖLÇÜM SAYISI</div><div class='val'>{_store.Measurements.Count}</div></div><div class='metric'><div class='lbl'>DİYET LİSTESİ</div><div class='val'>{_store.DietPlans.Count}</div></div><div class='metric'><div class='lbl'>BUGÜNKÜ RANDEVU</div><div class='val'>{todayAppts}</div></div><div class='metric'><div class='lbl'>TOPLAM TAHSİLAT</div><div class='val'>{totalPayments:N2} TL</div></div><div class='metric'><div class='lbl'>KALAN BORÇ</div><div class='val'>{pendingPayments:N2} TL</div></div></div><h2>Son Randevular</h2><table><tr><th>Danışan</th><th>Tarih</th><th>Saat</th><th>Tip</th></tr>{apptRows}</table><p style='margin-top:30px;color:#64748B;font-size:11px'>RenmeVio v{AppVersion} tarafından oluşturuldu.</p></body></html>";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "HTML rapor (*.html)|*.html",
                FileName = $"RenmeVio_Rapor_{DateTime.Now:yyyyMMdd}.html"
            };
            if (dlg.ShowDialog() != true) return;

            // File.WriteAllText without an encoding writes UTF-8 without a byte order mark; the
            // meta charset tag declares the encoding to the browser.
            File.WriteAllText(dlg.FileName, html);
            AddEvent("RAPOR", $"Klinik raporu oluşturuldu: {dlg.FileName}");
            SaveStore();
            MessageBox.Show($"Rapor oluşturuldu!\n{dlg.FileName}", AppName);
        }));
        root.Children.Add(Card(buttons, 0));

        // Record counts shown in a read-only box above the weight chart.
        var summary = ReadOnlyText(
            "Raporlar ve Grafik Modülü\n" +
            $"Danışan: {_store.Patients.Count}\n" +
            $"Ölçüm: {_store.Measurements.Count}\n" +
            $"Diyet Listesi: {_store.DietPlans.Count}\n" +
            $"Randevu: {_store.Appointments.Count}\n" +
            $"Hatırlatma: {_store.Reminders.Count}\n" +
            $"Ödeme: {_store.Payments.Count}");

        var chartBox = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        chartBox.Children.Add(new TextBlock { Text = "Genel Kilo Değişimi İstatistiği", Foreground = Brush("#10B981"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 15) });
        // The same all-patient weight chart as the Measurements view, drawn once when the view is
        // built.
        chartBox.Children.Add(DrawBasicChart(_store.Measurements.OrderBy(x => x.Id).Select(x => x.Weight).ToList(), "#10B981"));
        var reportGrid = new Grid();
        // Two auto-height rows stack the summary above the chart inside one card.
        reportGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        reportGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        reportGrid.Children.Add(summary);
        Grid.SetRow(chartBox, 1);
        reportGrid.Children.Add(chartBox);
        var reportPanel = Card(reportGrid, 1);
        Grid.SetRow(reportPanel, 1);
        root.Children.Add(reportPanel);
        return root;
    }

    private UIElement BuildEventsView()
    {
        var root = ModuleShell();
        var actions = new WrapPanel();
        // Empties the whole event log and saves; the clearing itself leaves no event behind.
        actions.Children.Add(Action("Tüm Logları Temizle", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            if (MessageBox.Show("Tüm loglar silinecek. Onaylıyor musunuz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                _store.Events.Clear();
                SaveStore();
                ShowModule("Events");
            }
        }, "#EF4444"));
        root.Children.Add(Card(actions, 0));
        _activeGrid = DataGridFor(_store.Events.OrderByDescending(x => x.Id).ToList());
        Grid.SetRow(_activeGrid, 1);
        root.Children.Add(Card(_activeGrid, 1));
        return root;
    }

    private UIElement BuildSettingsView()
    {
        var root = ModuleShell();
        var form = new WrapPanel();
        AddInput(form, "ClinicName", "Klinik Adı", width: 300, value: _store.Settings.ClinicName);
        AddInput(form, "DietitianName", "Diyetisyen Unvan/Ad", width: 300, value: _store.Settings.DietitianName);
        AddInput(form, "Phone", "Klinik Telefon", width: 200, value: _store.Settings.Phone);
        // Settings are copied into the store and saved; a field still showing its placeholder is
        // read and saved as an empty string.
        form.Children.Add(Action("Ayarları Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
                return;

            _store.Settings.ClinicName = Value("ClinicName");
            _store.Settings.DietitianName = Value("DietitianName");
            _store.Settings.Phone = Value("Phone");
            if (SaveStore())
                MessageBox.Show("Ayarlar kaydedildi.", AppName);
        }));
        root.Children.Add(Card(form, 0));
        return root;
    }

    /// <summary>
    /// Static information page built from fixed strings; it reads nothing from the store and can be
    /// opened while locked.
    /// </summary>
    private UIElement BuildDeveloperView()
    {
        var root = ModuleShell();
        
        var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var container = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20) };
        scrollViewer.Content = container;

        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
        var logoCircle = new Ellipse { Width = 56, Height = 56, Fill = Brush("#10B981"), Margin = new Thickness(0, 0, 16, 0) };
        headerPanel.Children.Add(logoCircle);
        var headerText = new StackPanel();
        headerText.Children.Add(new TextBlock { Text = "Melrerex Suite", FontSize = 26, FontWeight = FontWeights.Black, Foreground = Brushes.White });
        headerText.Children.Add(new TextBlock { Text = "C# WPF Masaüstü Uygulama", Foreground = Brush("#94A3B8"), Margin = new Thickness(0, 4, 0, 0) });
        headerPanel.Children.Add(headerText);
        container.Children.Add(headerPanel);

        AddDevInfoCard(container, "GELİŞTİRİCİ", "Deniz Ersoy");
        AddDevInfoCard(container, "E-POSTA", "developer@studio.example");
        AddDevInfoCard(container, "TELEFON", "0500 000 00 00");
        AddDevInfoCard(container, "WEB SİTESİ", "www.studio.example");

        var footerCard = new Border
        {
            Background = Brush("#111827"),
            BorderBrush = Brush("#1E293B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 18, 22, 18),
            Margin = new Thickness(0, 24, 0, 0)
        };
        var footerStack = new StackPanel();
        footerStack.Children.Add(new TextBlock { Text = "© 2026 Melrerex Suite - Tüm Hakları Saklıdır. Melrerex Suite tarafından geliştirilmiştir.", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        footerStack.Children.Add(new TextBlock { Text = "www.studio.example", Foreground = Brush("#10B981"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        footerStack.Children.Add(new TextBlock { Text = "C#, Python, C++ ve özel yazılım projeleri geliştirmek için bizimle iletişime geçebilirsiniz.", Foreground = Brush("#94A3B8"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        footerStack.Children.Add(new TextBlock { Text = "İletişim: developer@studio.example", Foreground = Brush("#94A3B8") });
        footerStack.Children.Add(new TextBlock { Text = "0500 000 00 00", Foreground = Brush("#94A3B8") });
        footerCard.Child = footerStack;
        container.Children.Add(footerCard);

        root.Children.Add(Card(scrollViewer, 0));
        return root;
    }

    /// <summary>
    /// Appends a bordered card with a small label above a larger value.
    /// </summary>
    private void AddDevInfoCard(StackPanel parent, string label, string value)
    {
        var row = new Border
        {
            Background = Brush("#111827"),
            BorderBrush = Brush("#1E293B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Foreground = Brush("#64748B"), FontSize = 10, FontWeight = FontWeights.Black, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold });
        row.Child = stack;
        parent.Children.Add(row);
    }

    /// <summary>
    /// License form plus a read-only summary. The summary copies TxtApiStatus when the view is
    /// built, so it shows a newer status only after the view is rebuilt, as
    /// RefreshLicenseStatusAsync does.
    /// </summary>
    private UIElement BuildLicenseView()
    {
        var root = ModuleShell();
        var actions = new WrapPanel();
        AddInput(actions, "LicenseFullName", "Ad soyad", 210);
        AddInput(actions, "LicenseEmail", "E-posta", 220);
        AddInput(actions, "LicensePhone", "Telefon", 150);
        AddInput(actions, "LicenseKey", "Lisans anahtarı", 220);
        // StartTrial and ActivateKey are async void click handlers without the license guard, so
        // they work while locked.
        actions.Children.Add(Action("15 Gün Deneme Başlat", StartTrial));
        actions.Children.Add(Action("Lisans Anahtarı Aktif Et", ActivateKey));
        actions.Children.Add(Action("API Kontrol Et", async (_, _) => await RefreshLicenseStatusAsync()));
        root.Children.Add(Card(actions, 0));

        // ReadOnlyText uses Consolas, which keeps the padded labels in one column.
        var info = ReadOnlyText(
            $"RenmeVio Lisans Durumu\n" +
            $"{new string('-', 50)}\n" +
            $"Uygulama       : RenmeVio {AppVersion}\n" +
            $"Cihaz Kimliği  : {SafirLicense.GetDeviceId()}\n" +
            $"Kullanım       : {(_licenseUnlocked ? "AÇIK" : "KİLİTLİ")}\n" +
            $"API Durumu     : {TxtApiStatus.Text}\n\n" +
            "Lisans yoksa veya deneme süresi bittiyse sistem soft-lock moduna geçer, klinik işlemleri yapılamaz.");
        Grid.SetRow(info, 1);
        root.Children.Add(Card(info, 1));
        return root;
    }

    /// <summary>
    /// Requires name, e-mail and phone, asks the API to start a trial, and applies the result. The
    /// window opens only if the local license check succeeds afterward; otherwise the License view
    /// is rebuilt.
    /// </summary>
    private async void StartTrial(object sender, RoutedEventArgs e)
    {
        var fullName = Value("LicenseFullName");
        var email = Value("LicenseEmail");
        var phone = Value("LicensePhone");
        if (string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show("15 günlük deneme için ad soyad, e-posta ve telefon gerekli.", AppName);
            return;
        }

        var result = await _apiClient.StartTrialAsync(fullName, email, phone, AppVersion);
        SetLicenseStateFromApiResult(result);
        MessageBox.Show(result.Status, AppName);
        ShowModule(_licenseUnlocked ? "Dashboard" : "License");
    }

    /// <summary>
    /// Same flow for a license key; an empty key is refused before any API call.
    /// </summary>
    private async void ActivateKey(object sender, RoutedEventArgs e)
    {
        var key = Value("LicenseKey");
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("Lisans anahtarı boş olamaz.", AppName);
            return;
        }

        var result = await _apiClient.ActivateKeyAsync(key, AppVersion);
        SetLicenseStateFromApiResult(result);
        MessageBox.Show(result.Status, AppName);
        ShowModule(_licenseUnlocked ? "Dashboard" : "License");
    }

    /// <summary>
    /// Repeats device registration and verification, then rebuilds the License view so its summary
    /// shows the new status.
    /// </summary>
    private async Task RefreshLicenseStatusAsync()
    {
        var result = await _apiClient.RegisterAndVerifyAsync(AppVersion);
        SetLicenseStateFromApiResult(result);
        ShowModule("License");
    }

    /// <summary>
    /// Loads the store from renmevio.json next to the executable. A missing file keeps the empty
    /// store from the field initializer. A read or parse failure starts with an empty store, tells
    /// the user, and keeps SaveStore from writing that empty store over the data file.
    /// </summary>
    private void LoadStore()
    {
        try
        {
            // A missing data file keeps the empty store and makes no backup.
            if (File.Exists(_dataPath))
            {
                var raw = File.ReadAllText(_dataPath);
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty store.
                _store = JsonSerializer.Deserialize<RenmeVioStore>(raw, _jsonOptions) ?? new RenmeVioStore();
                try
                {
                    // Copies the file just read, before any change in this session, over the
                    // single backup file; a failed copy is ignored and does not stop loading. The
                    // backup event stays in memory until the next SaveStore.
                    File.Copy(_dataPath, _backupPath, true);
                    AddEvent("Yedekleme", "Otomatik yedek oluşturuldu.");
                }
                catch { /* ignore I/O errors on backups */ }
            }
        }
        catch (Exception ex)
        {
            _store = new RenmeVioStore();
            _storeLoadFailed = true;
            MessageBox.Show("Veri dosyası okunamadı; program boş açıldı ve bu oturumda dosyanın üzerine kayıt yapılmayacak:\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Serializes the whole store over the data file on each call. A write error, or a data file
    /// that failed to load, is shown to the user and gives false; the in-memory data stays usable
    /// for the session even when it was not saved.
    /// </summary>
    private bool SaveStore()
    {
        try
        {
            // Throwing here sends the refusal through the same message and false return as a real
            // write error.
            if (_storeLoadFailed) throw new IOException("Veri dosyası açılışta okunamadığı için üzerine yazılmadı.");
            File.WriteAllText(_dataPath, JsonSerializer.Serialize(_store, _jsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veriler kaydedilemedi:\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void RefreshSidebar()
    {
        // The sidebar label follows _licenseUnlocked on each view switch and license change.
        TxtSidebarStatus.Text = _licenseUnlocked ? "KLİNİK HAZIR" : "SİSTEM KİLİTLİ";
        TxtSidebarStatus.Foreground = _licenseUnlocked ? Brush("#10B981") : Brush("#EF4444");
    }

    /// <summary>
    /// Next Id is the largest Id plus one, read by reflection from each item's Id property; an
    /// empty collection gives 1. Ids 3 and 7 give 8. Removing the highest entry frees its number:
    /// with Ids 1, 2, 3 and 3 removed, the next item gets 3. The unboxing cast needs Id to be an
    /// int, and an item without an Id property counts as 0.
    /// </summary>
    private int NextId<T>(IEnumerable<T> collection) where T : class
    {
        if (!collection.Any()) return 1;
        return collection.Max(x => (int)(x.GetType().GetProperty("Id")?.GetValue(x) ?? 0)) + 1;
    }

    private UIElement DrawBasicChart(List<double> values, string strokeColor = "#10B981")
    {
        var canvas = new Canvas { Height = 150, Background = Brush("#020617"), ClipToBounds = true };
        // Fewer than two values cannot form a line, so a notice is shown instead.
        if (values.Count < 2)
        {
            canvas.Children.Add(new TextBlock { Text = "Grafik için en az 2 ölçüm kaydı gerekiyor.", Foreground = Brush("#CBD5E1"), Margin = new Thickness(20, 60, 0, 0) });
            return canvas;
        }

        var max = values.Max();
        var min = values.Min();
        // A flat series is widened by 10 on each side so the range below is not zero; all values
        // at 70 give a 60–80 range and the line sits at y = 75, mid-height.
        if (max == min) { max += 10; min -= 10; }

        var line = new Polyline { Stroke = Brush(strokeColor), StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round };
        double canvasWidth = 500;
        double canvasHeight = 130;
        // Points spread across 500 px, and y maps min to 140 and max to 10 inside the 150 px
        // canvas. Values 80, 75, 70 give dx = 250, dy = 10 and points (0,10), (250,75), (500,140).
        double dx = canvasWidth / (values.Count - 1);
        double dy = max - min;
        for (int i = 0; i < values.Count; i++)
        {
            double x = i * dx;
            double y = canvasHeight - ((values[i] - min) / dy) * canvasHeight + 10;
            line.Points.Add(new Point(x, y));
            // Each value label sits 18 px above its point, shifted 10 px left; the 6 px dot is
            // centred by offsetting 3 px each way.
            var label = new TextBlock { Text = values[i].ToString("0.0"), Foreground = Brush("#DDE8F8"), FontSize = 10 };
            Canvas.SetLeft(label, x - 10);
            Canvas.SetTop(label, y - 18);
            canvas.Children.Add(label);
            var dot = new Ellipse { Width = 6, Height = 6, Fill = Brush("#10B981") };
            Canvas.SetLeft(dot, x - 3);
            Canvas.SetTop(dot, y - 3);
            canvas.Children.Add(dot);
        }
        // Added after the labels and dots, so the line draws over them.
        canvas.Children.Add(line);
        return canvas;
    }

    /// <summary>
    /// Two-row layout shared by the views: row 0 sizes to its content for forms and buttons, row 1
    /// takes the remaining height for grids and reports.
    /// </summary>
    private Grid ModuleShell()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Wraps content in the card look and places it in the given Grid row; only row 0 cards get a
    /// bottom margin, which separates them from the row below.
    /// </summary>
    private static Border Card(UIElement child, int row = 0)
    {
        var border = new Border
        {
            Background = Brush("#111C2F"),
            BorderBrush = Brush("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = row == 0 ? new Thickness(0, 0, 0, 16) : new Thickness(0),
            Child = child
        };
        Grid.SetRow(border, row);
        return border;
    }

    /// <summary>
    /// Dashboard tile: a small title over a large value in the accent colour.
    /// </summary>
    private static Border MetricCard(string title, string value, string accent = "#10B981")
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brush("#CBD5E1"), FontSize = 11, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = value, Foreground = Brush(accent), FontSize = 22, FontWeight = FontWeights.Black, Margin = new Thickness(0, 6, 0, 0) });
        return new Border
        {
            Background = Brush("#111C2F"),
            BorderBrush = Brush("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 10, 10),
            Child = stack
        };
    }

    /// <summary>
    /// Columns are generated from the public properties of the row objects. FindResource throws if
    /// no style keyed by the DataGrid type can be found.
    /// </summary>
    private DataGrid DataGridFor(IEnumerable rows)
    {
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brush("#08111F"),
            Foreground = Brush("#F8FAFC"),
            ColumnWidth = DataGridLength.SizeToCells,
            MinColumnWidth = 90
        };
        grid.Style = (Style)FindResource(typeof(DataGrid));
        // Row text colour and generated text columns are styled in code, each time a row loads or
        // a column is generated.
        grid.LoadingRow += (_, e) =>
        {
            e.Row.Foreground = Brush("#F8FAFC");
        };
        grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column is DataGridTextColumn textColumn)
                textColumn.ElementStyle = ReadableGridTextStyle();
        };
        return grid;
    }

    /// <summary>
    /// Cell text style: fixed light foreground, vertical centring, and no wrapping, so rows keep
    /// one line height.
    /// </summary>
    private static Style ReadableGridTextStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brush("#F8FAFC")));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        return style;
    }

    /// <summary>
    /// Read-only, multi-line, scrollable box in a monospaced font, used for summaries.
    /// </summary>
    private static TextBox ReadOnlyText(string text)
    {
        return new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brush("#08111F"),
            Foreground = Brush("#F8FAFC"),
            BorderBrush = Brush("#334155"),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13.0,
            Padding = new Thickness(14)
        };
    }

    /// <summary>
    /// Placeholder mechanism: an empty box shows its label as text; focusing clears it and leaving
    /// it empty restores it. The label is also the ToolTip, which Value compares against, so text
    /// equal to the label, even when typed, reads as empty.
    /// </summary>
    private void AddInput(Panel panel, string key, string label, double width, string value = "")
    {
        var input = new TextBox { Width = width, Text = value };
        input.GotFocus += (_, _) =>
        {
            if (input.Text == label) input.Clear();
        };
        input.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(input.Text)) input.Text = label;
        };
        // A non-empty value shows as real text; only an empty one is replaced by the label.
        if (string.IsNullOrWhiteSpace(value)) input.Text = label;
        input.ToolTip = label;
        // Reusing a key in the same view replaces the earlier control here.
        _inputs[key] = input;
        panel.Children.Add(input);
    }

    private void AddCombo(Panel panel, string key, string label, double width, params string[] options)
    {
        // The item template binds each option string itself ("." path) as the text of a TextBlock.
        var itemTemplate = new DataTemplate();
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("."));
        factory.SetValue(TextBlock.ForegroundProperty, Brush("#F8FAFC"));
        factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        itemTemplate.VisualTree = factory;

        var combo = new ComboBox
        {
            Width = width,
            ItemsSource = options,
            ToolTip = label,
            Foreground = Brush("#F8FAFC"),
            Background = Brush("#0F172A"),
            ItemTemplate = itemTemplate
        };
        // The first option is preselected, so Value gives "" only for a combo built with no
        // options.
        if (options.Length > 0) combo.SelectedIndex = 0;
        _inputs[key] = combo;
        panel.Children.Add(combo);
    }

    private Button Action(string text, RoutedEventHandler handler, string color = "#10B981")
    {
        // Background comes from color, and ActionTextColor picks a readable text colour for it;
        // the ActionButton resource must resolve or FindResource throws.
        var button = new Button { Content = text, Background = Brush(color), Foreground = Brush(ActionTextColor(color)) };
        button.Style = (Style)FindResource("ActionButton");
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Returns the trimmed text of a registered control; unknown keys, placeholder text and combos
    /// without a selection all give "".
    /// </summary>
    private string Value(string key)
    {
        if (!_inputs.TryGetValue(key, out var control)) return "";
        var value = control switch
        {
            TextBox box => box.Text == box.ToolTip?.ToString() ? "" : box.Text,
            ComboBox combo => combo.SelectedItem?.ToString() ?? "",
            _ => ""
        };
        return value.Trim();
    }

    private static SolidColorBrush Brush(string hex)
    {
        // Accepts "#RRGGBB" strings and named colours such as "Transparent"; each call creates a
        // new brush.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>
    /// Appends to the in-memory log only; callers persist it with SaveStore. Ids come from NextId,
    /// so an emptied log starts again at 1.
    /// </summary>
    private void AddEvent(string action, string details)
    {
        _store.Events.Add(new SecurityEvent
        {
            Id = NextId(_store.Events),
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Action = action,
            Details = details,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });
    }

    /// <summary>
    /// Header line, then one row per patient, appointment, reminder and payment, in store order.
    /// Text columns go through Csv; the payment detail is "paid/total" with "0.##", so 1500 and
    /// 1500 give 1500/1500 and 750.5 stays 750.5.
    /// </summary>
    private string BuildSummaryCsvContent()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Tur,Ad,Tarih,Detay");
        foreach (var patient in _store.Patients)
        {
            sb.AppendLine($"Danisan,{Csv(patient.FullName)},{Csv(patient.CreatedAt)},{Csv(patient.Phone)}");
        }

        foreach (var appt in _store.Appointments)
        {
            sb.AppendLine($"Randevu,{Csv(appt.PatientName)},{Csv(appt.Date + " " + appt.Time)},{Csv(appt.Type)}");
        }

        foreach (var reminder in _store.Reminders)
        {
            sb.AppendLine($"Hatirlatma,{Csv(reminder.PatientName)},{Csv(reminder.Date + " " + reminder.Time)},{Csv(reminder.Subject)}");
        }

        foreach (var pay in _store.Payments)
        {
            sb.AppendLine($"Odeme,{Csv(pay.PatientName)},{Csv(pay.CreatedAt)},{pay.PaidAmount:0.##}/{pay.TotalAmount:0.##}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so He said "hi" becomes "He
    /// said ""hi""", and commas inside a field do not split columns.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Only the "#EF4444" background, in any letter case, gets white text; every other colour gets
    /// "#020617".
    /// </summary>
    private static string ActionTextColor(string color) => color.Equals("#EF4444", StringComparison.OrdinalIgnoreCase) ? "#FFFFFF" : "#020617";
}
