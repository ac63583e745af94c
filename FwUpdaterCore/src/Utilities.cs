namespace FwUpdaterCore
{
    public class Utilities
    {
        public static string ParseFWVersion(uint value32)
        {
            var lsd = value32 % 10;
            value32 = value32 / 10;
            var lsmd = value32 % 10;
            value32 = value32 / 10;
            var msd = value32 % 10;
            value32 = value32 / 10;
            var msmd = value32 % 10;

            return msmd.ToString() + "." + msd + "." + lsmd + "." + lsd;
        }
    }
}
