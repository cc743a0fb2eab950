// Stand-in for PdfiumViewer's PdfDocument (load a PDF, hand it to the print system); it rasterises and prints nothing: a device.
using System.Drawing.Printing;

namespace PdfiumViewer;

public enum PdfPrintMode
{
    ShrinkToMargin
}

public sealed class PdfDocument : IDisposable
{
    private byte[]? _content;

    private PdfDocument(byte[] content) => _content = content;

    public static PdfDocument Load(string path)
    {
        var content = File.ReadAllBytes(path);
        if (content.Length < 5 || System.Text.Encoding.ASCII.GetString(content, 0, 5) != "%PDF-")
            throw new IOException($"'{path}' is not a PDF file.");
        return new PdfDocument(content);
    }

    public PrintDocument CreatePrintDocument(PdfPrintMode printMode)
    {
        ObjectDisposedException.ThrowIf(_content is null, this);
        // No page is drawn here: rasterising the pages for the printer is the device's work.
        return new PrintDocument();
    }

    public void Dispose() => _content = null;
}
