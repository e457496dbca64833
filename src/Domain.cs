using Safir.Shared;

namespace RenmeVio;

public class DietPlan : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string PlanName { get; set; } = "";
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

public class Payment : SoftRecord
{
    public int PatientId { get; set; }
    public string PatientName { get; set; } = "";
    public string PackageName { get; set; } = "";
    public double TotalAmount { get; set; }
    public double PaidAmount { get; set; }
    public double RemainingAmount => TotalAmount - PaidAmount;
    public string PaymentMethod { get; set; } = "";
    public int TotalSessions { get; set; } = 1;
    public int RemainingSessions { get; set; } = 1;
}
