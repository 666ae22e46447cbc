/*
 * Plain data holder carrying a state string and a message.
 */
namespace TelnoVo
{
    public class VersionData
    {
        public string State { get; set; }
        public string Message { get; set; }
    }
}
