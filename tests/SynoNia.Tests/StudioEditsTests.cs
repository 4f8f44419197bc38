using SynoNia.Core.Studio;

namespace SynoNia.Tests;

/// <summary>The rules the Studio page's edits rest on once they reach the studio's collection.</summary>
public class StudioEditsTests
{
    private static SceneItem Item(string id) => new() { Id = id, SourceId = "s" + id };

    /// <summary>A layer dropped into a folder joins it as its top layer; a folder dropped below a layer moves as one run.</summary>
    [Fact]
    public void DroppedLayersAndFoldersLandWhereTheRowSays()
    {
        var scene = new Scene { Items = [Item("a"), Item("b"), Item("c")] };
        var folder = LayerTree.AddFolder(scene, "Folder");
        LayerTree.MoveItem(scene, "a", folder.Id, below: false);
        LayerTree.MoveItem(scene, "b", folder.Id, below: false);
        Assert.Equal([folder.Id, "b", "a", "c"], LayerTree.Rows(scene).Select(r => r.Id));

        LayerTree.MoveFolder(scene, folder.Id, "c", below: true);
        Assert.Equal(["c", folder.Id, "b", "a"], LayerTree.Rows(scene).Select(r => r.Id));
    }

    /// <summary>A folded folder keeps its row and hides its layers.</summary>
    [Fact]
    public void AFoldedFolderHidesItsLayers()
    {
        var scene = new Scene { Items = [Item("a"), Item("b")] };
        var folder = LayerTree.AddFolder(scene, "Folder");
        LayerTree.MoveItem(scene, "a", folder.Id, below: false);
        folder.Collapsed = true;
        Assert.Equal([folder.Id, "b"], LayerTree.Rows(scene).Select(r => r.Id));
    }

    /// <summary>Every kind the layer card offers carries its own settings at the catalogue's defaults; a pasted
    /// copy is edited apart from what was copied, and saving clamps a slider to its ends.</summary>
    [Fact]
    public void EveryFilterKindIsOfferedWithTheSettingsItCarries()
    {
        Assert.Equal(Enum.GetValues<FilterKind>(), FilterCatalog.All.Select(f => f.Kind).Order());
        var lut = LayerFilter.New(FilterKind.Lut);
        Assert.Equal(("warm", 100.0), (lut.T("look"), lut.V("amount")));
        Assert.Equal("look=file", FilterCatalog.Of(FilterKind.Lut).Field("file").When);

        var pasted = lut.Copy();
        pasted.Text["look"] = "file";
        pasted.Values["amount"] = 250;
        Assert.Equal("warm", lut.T("look"));
        Assert.Equal(100, FilterCatalog.Normalize([pasted]).Single().V("amount"));
    }

    /// <summary>What the effects card and the volume slider save is kept inside the engine's ranges.</summary>
    [Fact]
    public void SavedEffectsAndVolumeStayInsideTheirRanges()
    {
        var fx = new AudioEffects { GateDb = -90, CompRatio = 50, BassDb = double.NaN }.Normalized(AudioKind.Mic);
        Assert.Equal((-60.0, 20.0, 0.0), (fx.GateDb, fx.CompRatio, fx.BassDb));

        var c = StudioDefaults.Create(1920, 1080, 60);
        c.Audio.First(a => a.Kind == AudioKind.Mic).VolumeDb = 40;
        Assert.Equal(12, StudioJson.Normalize(c).Audio.First(a => a.Kind == AudioKind.Mic).VolumeDb);
    }

    /// <summary>A format the camera refused is kept on its source once, whatever its case, as the card reads it back.</summary>
    [Fact]
    public void RefusedCameraFormatsAreKeptOnce()
    {
        var kept = CameraModes.JoinFormats([.. CameraModes.ParseFormats("nv12, MJPG"), "mjpg"]);
        Assert.Equal("MJPG,NV12", kept);
        Assert.Equal(["MJPG", "NV12"], CameraModes.ParseFormats(kept).Order());
    }
}
