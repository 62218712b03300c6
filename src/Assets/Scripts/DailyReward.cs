/// <summary>
/// Kinds of daily reward, passed with a point amount to UICallbacks.AddReward.
/// </summary>
public enum DailyReward
{
    Login,
    Loyalty,
    Screenshot
}
