/*
 * Declares a callback type reporting an operation status and a progress-bar value.
 */
#region DllEventHandlers
namespace VelneLin
{
    public delegate void DllEventHandlerProgressValue(int OperStatus, int ValueProgressBar);
}
#endregion
