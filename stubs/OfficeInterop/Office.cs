// Stands in for the Office core interop assembly (namespace Microsoft.Office.Core: ribbon and
// custom task panes), with only the members the add-in and the Word stand-in use.
namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionRight = 2
    }

    public interface IRibbonControl
    {
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface CustomTaskPane
    {
        object ContentControl { get; }

        bool Visible { get; set; }

        MsoCTPDockPosition DockPosition { get; set; }

        int Width { get; set; }

        void Delete();
    }

    public interface ICTPFactory
    {
        CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow);
    }

    public interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
    }
}
