namespace Valvavel.Components.ElsterControl20
{
    /// <summary>
    /// The application whose filing is previewed: which ELSTER database it works on.
    /// </summary>
    public interface IElsterContext
    {
        string AppId { get; }

        string DataPath { get; }
    }

    /// <summary>A print preview that works in the context of an application.</summary>
    public interface IElsterPrintPreview
    {
        void SetContext(IElsterContext context);
    }

    /// <summary>The print preview object of the ELSTER control.</summary>
    public class CPrintPreview : IElsterPrintPreview
    {
        public IElsterContext Context { get; private set; }

        void IElsterPrintPreview.SetContext(IElsterContext context)
        {
            Context = context;
        }
    }
}
