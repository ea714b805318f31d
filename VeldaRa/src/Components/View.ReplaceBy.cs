/*
 * Hides this view and shows the given view in its place.
 */
namespace VeldaRa.Components {
    public partial class View {
        #region Methods

        public void ReplaceBy(View p_newView) {
            Show(false);
            p_newView.Show(true);
        }

        #endregion
    }
}
