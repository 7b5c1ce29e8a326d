/*
 * Maps Environment.OSVersion to a Windows release name, appending the service pack when one is
 * reported. Non-Windows platforms and unmatched versions yield an empty string.
 */
namespace ZenneLia.Utils.Helpers;

public class EnvironmentHelper
{
    public static string GetOsInfo()
    {
        OperatingSystem os_info = Environment.OSVersion;
        var major = os_info.Version.Major;
        var minor = os_info.Version.Minor;

        string result = "";
        // The 9x family is told apart by minor version alone: 0, 10 or 90.
        if (os_info.Platform == PlatformID.Win32Windows)
        {
            switch (minor)
            {
                case 0:
                    result = "95";
                    break;
                case 10:
                    if (os_info.Version.Revision.ToString() == "2222A")
                        result = "98SE";
                    else
                        result = "98";
                    break;
                case 90:
                    result = "Me";
                    break;
            }
        }
        else if (os_info.Platform == PlatformID.Win32NT)
        {
            // The NT family is matched by major version, then by minor where one major covers
            // several releases, e.g. 6.1 gives "7".
            switch (major)
            {
                case 3:
                    result = "NT 3.51";
                    break;
                case 4:
                    result = "NT 4.0";
                    break;
                case 5:
                    if (minor == 0)
                        result = "2000";
                    else
                        result = "XP";
                    break;
                case 6:
                    if (minor == 0)
                        result = "Vista";
                    else if (minor == 1)
                        result = "7";
                    else if (minor == 2)
                        result = "8";
                    else
                        result = "8.1"; // or higher
                    break;
                case 10:
                    result = "10";
                    break;
            }
        }

        // Recupera os services Packs
        if (result != "")
        {
            result = "Windows " + result;
            if (os_info.ServicePack != "")
            {
                result += " " + os_info.ServicePack;
            }
        }

        return result;
    }
}
