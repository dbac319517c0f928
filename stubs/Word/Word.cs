// Stand-in for Microsoft Word's interop (Microsoft.Office.Interop.Word): Word, a host program,
// cannot run here. Only the members ProjBasePage.ExportWord calls. Open reads the file's text and
// SaveAs writes that text to the new path, so the filled template becomes the download.
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
    }

    public class Application
    {
        public bool Visible { get; set; }

        public Documents Documents { get; private set; }

        public Application()
        {
            this.Documents = new Documents();
        }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }

    public class Documents
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Reads the file as plain text and ignores the other arguments, whereas Word's Open
            // loads the document into Word.
            return new Document(File.ReadAllText((string)FileName));
        }
    }

    public class Document
    {
        private readonly string m_Text;

        internal Document(string text)
        {
            this.m_Text = text;
        }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            // Writes that text unchanged and ignores FileFormat, whereas Word's SaveAs writes the
            // format asked for.
            File.WriteAllText((string)FileName, this.m_Text);
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }
    }
}
