namespace Gardanix.Galileo.Library.Application
{
    /// <summary>
    /// Implemented by those view models who wish to reload content from their component when 
    /// they are re-displayed in the content pane. For example, if user display the firmware view
    /// and then navigate back to the main menu, the views do not re-query the database for firmware. 
    /// Implementors and view models can use this interface to insure that their content has been refreshed - 
    /// or they can force that to happen when the database is updated.
    /// </summary>
    public interface IResumable
    {
        /// <summary>
        /// Called when the view is shown again, so content can be reloaded.
        /// </summary>
        void Resume();
    }
}
