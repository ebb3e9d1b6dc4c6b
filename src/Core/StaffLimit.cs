namespace Based.Core;

/// <summary>
/// The expanded cap on the employees a single Construction Zone may claim.
/// </summary>
public static class StaffLimit
{
    /// <summary>The expanded Construction Zone cap.</summary>
    /// <remarks>A vanilla cap of 1 becomes 3; any other cap is doubled.</remarks>
    public static int Expanded(int vanilla) => vanilla != 1 ? vanilla * 2 : 3;
}
