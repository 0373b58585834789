/*
 * Delegate types for model-tree changes, application state messages and file-load outcomes.
 */
namespace Visualizator
{
    public delegate void ModelTreeObjectChanged(ModelGroup ModelTree);

    public delegate void AppStateChangeHandler(object sender, string message);

    public delegate void DataLoadHandler(string filepath, bool successful);    
}
