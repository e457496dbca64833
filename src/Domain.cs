/*
 * Plain data classes for a diet clinic's records, holding patients, their measurements, diet
 * plans, payments, appointments, reminders, foods and security events, plus clinic settings. Every
 * class except AppSettings derives from SoftRecord. Each string property starts as "" rather than
 * null, and dates and times are kept as text. Records tied to a patient carry both a PatientId and
 * a copied PatientName, so they can be shown without looking the patient up.
 */
using Safir.Shared;

namespace RenmeVio;

public class DietPlan : SoftRecord
{
    /// <summary>
    /// Integer link to the patient; the name next to it is a separate copy, so renaming a patient
    /// does not change it here.
    /// </summary>
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string PlanName { get; set; } = "";
    /// <summary>
    /// Start and end are free text, so nothing here checks their format or that the end comes after
    /// the start.
    /// </summary>
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public int TargetCalories { get; set; }
    public string WaterGoal { get; set; } = "";
    public string Breakfast { get; set; } = "";
    public string Snack1 { get; set; } = "";
    public string Lunch { get; set; } = "";
    public string Snack2 { get; set; } = "";
    public string Dinner { get; set; } = "";
    public string NightSnack { get; set; } = "";
    public string RestrictedFoods { get; set; } = "";
    public string CheatMeal { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// One sold package: its money totals and its session count.
/// </summary>
public class Payment : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string PackageName { get; set; } = "";
    public double TotalAmount { get; set; }
    public double PaidAmount { get; set; }
    /// <summary>
    /// Computed on each read and never stored, so it always follows the two amounts; with
    /// TotalAmount 1000 and PaidAmount 1200 it gives -200.
    /// </summary>
    public double RemainingAmount => TotalAmount - PaidAmount;
    public string PaymentMethod { get; set; } = "";
    /// <summary>
    /// Both session counts start at 1, so a payment built without setting them counts as a single
    /// session with that session still open.
    /// </summary>
    public int TotalSessions { get; set; } = 1;
    public int RemainingSessions { get; set; } = 1;
}

public class Patient : SoftRecord
{
    /// <summary>
    /// Text number kept apart from any numeric identifier that PatientId fields refer to.
    /// </summary>
    public string PatientNo { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public int Age { get; set; }
    public string Gender { get; set; } = "";
    /// <summary>
    /// Height and the two weights are unitless doubles, and 0 is the value left when they are not
    /// set.
    /// </summary>
    public double Height { get; set; }
    public double StartWeight { get; set; }
    public double TargetWeight { get; set; }
    public string DietType { get; set; } = "";
    public string Occupation { get; set; } = "";
    public string ActivityLevel { get; set; } = "";
    public string Diseases { get; set; } = "";
    public string Allergies { get; set; } = "";
    public string Medications { get; set; } = "";
    public string Notes { get; set; } = "";
    public string LastVisit { get; set; } = "";
}

public class Measurement : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public double Weight { get; set; }
    /// <summary>
    /// BMI is stored as given and is not worked out from Weight and the patient's Height.
    /// </summary>
    public double BMI { get; set; }
    public double FatRatio { get; set; }
    public double MuscleRatio { get; set; }
    public double WaterRatio { get; set; }
    public double Waist { get; set; }
    public double Hip { get; set; }
    public double Chest { get; set; }
    public double Arm { get; set; }
    public string Notes { get; set; } = "";
}

public class FoodItem : SoftRecord
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Portion { get; set; } = "";
    public int Calories { get; set; }
    public double Protein { get; set; }
    public double Carbs { get; set; }
    public double Fat { get; set; }
}

public class Appointment : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string Type { get; set; } = "";
}

public class Reminder : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
}

public class SecurityEvent : SoftRecord
{
    /// <summary>
    /// User and machine are kept as plain text next to the action taken.
    /// </summary>
    public string User { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
}

/// <summary>
/// Only class here not derived from SoftRecord; it holds single values for the clinic.
/// </summary>
public class AppSettings
{
    public string ClinicName { get; set; } = "";
    public string DietitianName { get; set; } = "";
    public string Phone { get; set; } = "";
}
