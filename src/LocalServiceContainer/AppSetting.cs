/*
 * Default connection settings for the service manager, a reset timeout, and one text color per log
 * category.
 */
using System.Drawing;

namespace LocalServiceContainer
{
    class AppSetting
    {
        public string ServerManagerIP = "127.0.0.1";
        public int ServerManagerPort = 15000;
        public int AutoResetServiceTimeout = 0;

        public Color[] LogCategoryColors = { Color.Black, Color.Gray, Color.Chocolate, Color.Red, Color.DarkRed };
    }
}
