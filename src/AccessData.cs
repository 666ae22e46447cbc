/*
 * Plain data holder carrying a state string, a token and a message.
 */
namespace TelnoVo
{
    public class AccessData
    {
        public string State { get; set; }
        public string Token { get; set; }
        public string Message { get; set; }
    }
}
