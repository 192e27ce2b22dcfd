// Stand-in declarations of the GUI connection interfaces between a DTM and its GUI container (a
// host component outside this project): what a GUI container calls.
namespace CWBASEINTERFACESLib
{
    public interface ICWGUIConnProvider
    {
        ICWGUIConnector GetGuiConnector();
    }

    public interface ICWGUIConnector
    {
        /// <summary>Starts the module of a function inside the container's control.</summary>
        bool StartActiveXModule(int functionId, string invokeId, object ctrlInner);
        /// <summary>Closes the module started with the same invoke id.</summary>
        bool CloseActiveXModule(int functionId, string invokeId);
    }
}
