using System.Globalization;
using System.Resources;

namespace IXVEVO
{
    /// <summary>
    /// The installer's texts, from Strings.resx.
    /// </summary>
    public static class Strings
    {
        private static readonly ResourceManager Manager = new ResourceManager("IXVEVO.Strings", typeof(Strings).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string Error_Configuration => Manager.GetString("Error_Configuration", Culture);

        public static string Error_LoadFirmware => Manager.GetString("Error_LoadFirmware", Culture);

        public static string Error_Install => Manager.GetString("Error_Install", Culture);

        public static string Error_DeviceNotConnected => Manager.GetString("Error_DeviceNotConnected", Culture);

        public static string Title => Manager.GetString("Title", Culture);

        public static string Column_Name => Manager.GetString("Column_Name", Culture);

        public static string Column_Installed => Manager.GetString("Column_Installed", Culture);

        public static string Column_Available => Manager.GetString("Column_Available", Culture);

        public static string Column_Status => Manager.GetString("Column_Status", Culture);

        public static string Option_UpdateNow => Manager.GetString("Option_UpdateNow", Culture);

        public static string Option_Stage => Manager.GetString("Option_Stage", Culture);

        public static string Button_Install => Manager.GetString("Button_Install", Culture);

        public static string Button_Close => Manager.GetString("Button_Close", Culture);

        public static string Button_OK => Manager.GetString("Button_OK", Culture);

        public static string Button_Cancel => Manager.GetString("Button_Cancel", Culture);

        public static string Status_UpToDate => Manager.GetString("Status_UpToDate", Culture);

        public static string Status_OutOfDate => Manager.GetString("Status_OutOfDate", Culture);

        public static string Status_Installing => Manager.GetString("Status_Installing", Culture);

        public static string Status_Installed => Manager.GetString("Status_Installed", Culture);

        public static string Status_Failed => Manager.GetString("Status_Failed", Culture);
    }
}
