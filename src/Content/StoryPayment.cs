namespace Based.Content;

/// <summary>A permit a story asks the player to buy, and the step the story moves to once it is paid.</summary>
internal sealed record StoryPayment(
    string PermitId, int OpenAt, int SetsTo, string ContainerId, string Choice, string Line, string PaidLine);
