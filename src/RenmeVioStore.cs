/*
 * Holds all app data in one object: the clinic settings and one list per record type, each list
 * starting empty rather than null.
 */
using Safir.Shared;

namespace RenmeVio;

public class RenmeVioStore
{
    public AppSettings Settings { get; set; } = new();
    public List<Patient> Patients { get; set; } = [];
    public List<Measurement> Measurements { get; set; } = [];
    public List<DietPlan> DietPlans { get; set; } = [];
    public List<FoodItem> Foods { get; set; } = [];
    public List<Appointment> Appointments { get; set; } = [];
    public List<Reminder> Reminders { get; set; } = [];
    public List<Payment> Payments { get; set; } = [];
    public List<SecurityEvent> Events { get; set; } = [];
}
