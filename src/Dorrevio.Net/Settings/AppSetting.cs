using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        APP_USER,
        APP_PWD,
        DB_CONNECTION
    }

    /// <summary>
    /// The values under appSetting: in the YAML that YamlConfManager loaded; a missing key is null.
    /// </summary>
    public class AppSetting
    {
        public static readonly AppSetting Settings = new AppSetting();

        public string this[string _name] => YamlConfManager.GetScalarValue("appSetting", _name);
    }
}
