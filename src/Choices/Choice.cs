/*
 * Defines Choice, an enum of five named states.
 */
namespace Choices
{
    public enum Choice
    {
        /// <summary>
        /// Offline is zero, so an uninitialized Choice equals Offline.
        /// </summary>
        Offline,
        Authenticating,
        Connected,
        Reconnecting,
        Forbidden
    }
}
