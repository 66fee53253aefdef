// Stand-in for the Windows App SDK save dialog: it "picks" a file named as suggested, with the
// first offered type, in the folder the host set; with no folder set it is the user cancelling.
namespace Microsoft.Windows.Storage.Pickers
{
    public sealed class PickFileResult(string path)
    {
        public string Path { get; } = path;
    }

    public sealed class FileSavePicker(Microsoft.UI.WindowId windowId)
    {
        /// <summary>Where the user saves; null when the user closes the dialog.</summary>
        public static string? Folder { get; set; }

        public Microsoft.UI.WindowId WindowId { get; } = windowId;
        public string SuggestedFileName { get; set; } = "";
        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();

        public Task<PickFileResult?> PickSaveFileAsync()
        {
            if (Folder is null) return Task.FromResult<PickFileResult?>(null);
            Directory.CreateDirectory(Folder);
            var ext = FileTypeChoices.Values.SelectMany(v => v).FirstOrDefault() ?? "";
            return Task.FromResult<PickFileResult?>(new PickFileResult(System.IO.Path.Combine(Folder, SuggestedFileName + ext)));
        }
    }
}
