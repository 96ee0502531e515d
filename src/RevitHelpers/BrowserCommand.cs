/*
 * Declares a parameterless command contract; each implementation performs its action in execute.
 */
namespace RevitModelingHost.RevitHelpers
{
    interface BrowserCommand
    {
        void execute();
    }
}
