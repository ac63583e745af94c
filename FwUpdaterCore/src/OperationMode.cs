/*
 * Names two operation modes, Host and USB3, as an enum.
 */
namespace FwUpdaterCore
{
    public enum OperationMode
    {
        Host,
        USB3
    }
}
