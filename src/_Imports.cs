/*
 * Suppresses missing-XML-comment warnings around an empty class whose Execute method does nothing.
 */
#pragma warning disable 1591
namespace TELTATRO.Tenancy.UI.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
#pragma warning restore 1591
