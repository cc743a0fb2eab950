/*
 * Tests the plan backups kept beside a Rhino document. It backs up one PDF twice under the same
 * version and tries a file that does not exist. It then looks up the piece folder the two copies
 * went into.
 */
using NorviLin.Core.Services;
using Rhino;

namespace NorviLin.Tests;

[Collection("rhino")]
public class AdvancePlanTests
{
    // J35: a linked plan PDF is copied, per version, into the hidden "[H.Planos]" folder beside the document.
    [Fact]
    public void AdvancePlanBackupService_keeps_each_plan_version_beside_the_document()
    {
        var folder = TestEnvironment.NewFolder();
        var pdf = Path.Combine(folder, "V-101 plano.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 plano");
        var doc = RhinoDoc.Create(Path.Combine(folder, "Obra.3dm"));
        try
        {
            // A second backup of the same file under version 2 does not replace the first: the
            // first copy ends in _[V2] and the second in _[V2.1].
            Assert.True(AdvancePlanBackupService.TryCreateBackup(doc, "V-101", pdf, 2, out var first));
            Assert.True(AdvancePlanBackupService.TryCreateBackup(doc, "V-101", pdf, 2, out var second));
            Assert.False(AdvancePlanBackupService.TryCreateBackup(doc, "V-101", Path.Combine(folder, "falta.pdf"), 3, out _));

            // The folder is named after Obra.3dm with " [H.Planos]" added, and it holds one
            // subfolder for each piece.
            var pieceFolder = Path.Combine(folder, "Obra [H.Planos]", "V-101");
            Assert.Equal(Path.Combine(pieceFolder, "V-101 plano_[V2].pdf"), first);
            Assert.Equal(Path.Combine(pieceFolder, "V-101 plano_[V2.1].pdf"), second);
            Assert.Equal("%PDF-1.4 plano", File.ReadAllText(second));
            Assert.True(AdvancePlanBackupService.TryGetBackupPieceFolder(doc, "V-101", pdf, false, out var found));
            Assert.Equal(pieceFolder, found);
        }
        finally
        {
            // Closing the document in finally means a failed assertion cannot leave it open for
            // the next test in the rhino collection.
            doc.Close();
        }
    }
}
