/*
 * Holds a display string paired with a CurrentView value, both freely settable.
 */
using System.Runtime.CompilerServices;

namespace BctUi
{
    public class NavigationItem
    {
        #region Properties

        public string Display { get; set; }

        public CurrentView View { get; set; }

        #endregion
    }
}
