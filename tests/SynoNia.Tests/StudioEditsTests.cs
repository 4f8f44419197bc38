/*
 * Checks the studio's editing helpers: layer folders in the scene's row list, the filter catalog
 * with its defaults and clamping, the range limits applied to saved audio settings, and the
 * joining of refused camera formats.
 */
using SynoNia.Core.Studio;

namespace SynoNia.Tests;

public class StudioEditsTests
{
    /// <summary>
    /// Each item points at a source named after its id.
    /// </summary>
    private static SceneItem Item(string id) => new() { Id = id, SourceId = "s" + id };

    [Fact]
    public void DroppedLayersAndFoldersLandWhereTheRowSays()
    {
        // Into a folder a layer goes on top; a folder moves with its layers as one run.
        var scene = new Scene { Items = [Item("a"), Item("b"), Item("c")] };
        var folder = LayerTree.AddFolder(scene, "Folder");
        LayerTree.MoveItem(scene, "a", folder.Id, below: false);
        LayerTree.MoveItem(scene, "b", folder.Id, below: false);
        // b moves into the folder after a and lands above it, so the rows are the folder, b, a,
        // then the loose c.
        Assert.Equal([folder.Id, "b", "a", "c"], LayerTree.Rows(scene).Select(r => r.Id));

        LayerTree.MoveFolder(scene, folder.Id, "c", below: true);
        // Placed below c, the folder row moves together with both of its layers.
        Assert.Equal(["c", folder.Id, "b", "a"], LayerTree.Rows(scene).Select(r => r.Id));
    }

    [Fact]
    public void AFoldedFolderHidesItsLayers()
    {
        var scene = new Scene { Items = [Item("a"), Item("b")] };
        var folder = LayerTree.AddFolder(scene, "Folder");
        LayerTree.MoveItem(scene, "a", folder.Id, below: false);
        folder.Collapsed = true;
        Assert.Equal([folder.Id, "b"], LayerTree.Rows(scene).Select(r => r.Id));
    }

    [Fact]
    public void ARemovedFolderLeavesItsLayersWhereTheyAre()
    {
        var scene = new Scene { Items = [Item("a"), Item("b")] };
        var folder = LayerTree.AddFolder(scene, "Folder");
        LayerTree.MoveItem(scene, "a", folder.Id, below: false);
        LayerTree.RemoveFolder(scene, folder.Id);
        // With its folder removed, the layer keeps its place in the scene order.
        Assert.Equal(["a", "b"], LayerTree.Rows(scene).Select(r => r.Id));
        Assert.Empty(scene.Folders);
    }

    [Fact]
    public void EveryFilterKindIsOfferedWithTheSettingsItCarries()
    {
        // Sorting the catalog's kinds and comparing them with the enum shows that each kind is
        // offered exactly once.
        Assert.Equal(Enum.GetValues<FilterKind>(), FilterCatalog.All.Select(f => f.Kind).Order());
        var lut = LayerFilter.New(FilterKind.Lut);
        Assert.Equal(("warm", 100.0), (lut.T("look"), lut.V("amount")));
        // The file field shows only while look is set to file.
        Assert.Equal("look=file", FilterCatalog.Of(FilterKind.Lut).Field("file").When);

        // A pasted copy is edited apart from what was copied; saving clamps a slider to its ends.
        var pasted = lut.Copy();
        pasted.Text["look"] = "file";
        pasted.Values["amount"] = 250;
        Assert.Equal("warm", lut.T("look"));
        // Normalize brings the pasted 250 back to the slider's top value of 100.
        Assert.Equal(100, FilterCatalog.Normalize([pasted]).Single().V("amount"));
    }

    [Fact]
    public void SavedEffectsAndVolumeStayInsideTheirRanges()
    {
        var fx = new AudioEffects { GateDb = -90, CompRatio = 50, BassDb = double.NaN }.Normalized(AudioKind.Mic);
        // Out-of-range mic settings come back at their ends, -60 dB for the gate and 20:1 for the
        // ratio, and a NaN bass becomes 0.
        Assert.Equal((-60.0, 20.0, 0.0), (fx.GateDb, fx.CompRatio, fx.BassDb));

        var c = StudioDefaults.Create(1920, 1080, 60);
        c.Audio.First(a => a.Kind == AudioKind.Mic).VolumeDb = 40;
        // A mic volume of 40 dB is saved as 12.
        Assert.Equal(12, StudioJson.Normalize(c).Audio.First(a => a.Kind == AudioKind.Mic).VolumeDb);
    }

    [Fact]
    public void RefusedCameraFormatsAreKeptOnce()
    {
        var kept = CameraModes.JoinFormats([.. CameraModes.ParseFormats("nv12, MJPG"), "mjpg"]);
        // Case is folded to upper, the second MJPG is dropped, and the result is joined with
        // commas as MJPG,NV12.
        Assert.Equal("MJPG,NV12", kept);
        Assert.Equal(["MJPG", "NV12"], CameraModes.ParseFormats(kept).Order());
    }
}
