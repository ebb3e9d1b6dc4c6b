namespace Based.Core;

/// <summary>Raises the vanilla employee cap for an expanded base.</summary>
public static class StaffLimit
{
    /// <summary>Returns the expanded cap for the given vanilla cap.</summary>
    public static int Expanded(int vanilla) => vanilla == 1 ? 3 : vanilla * 2;
}
