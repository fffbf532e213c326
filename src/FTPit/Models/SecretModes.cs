/*
 * Three plain boolean flags that start false and raise no notifications.
 */
namespace FTPit.Models
{
    public class SecretModes
    {
        public bool LtMode { get; set; }
        public bool ClaudeMascot { get; set; }
        public bool RainbowAccent { get; set; }
    }
}
