using System.Collections.Generic;

namespace Buddies.Lab
{
    /// <summary>
    /// One station's bench as the global bench strip (LabBench) drives it: its working file's
    /// kind and name, SAVE / SAVE AS / OPEN, the phone preview and the bake (or publish), what
    /// is unsaved and what the game holds now. PresetBench carries it for the preset stations;
    /// HABITAT, THEME, KITS and STUDIO carry their own.
    /// </summary>
    internal interface IBench
    {
        string BenchTitle { get; }
        string BenchKind { get; }
        string BenchName { get; }
        int BenchUnsaved { get; }
        bool BenchSave(out string msg);
        bool BenchExists(string name);
        bool BenchSaveAs(string name, bool replace, out string msg);
        void BenchList(List<BenchFile> into);
        bool BenchOpen(BenchFile f, out string msg);
        bool BenchOpenPath(string path, out string msg);
        /// <summary>The preview button's words; null when the kind has no phone preview.</summary>
        string PreviewVerb { get; }
        bool BenchPreview(out string msg);
        /// <summary>The bake button's words; null when the kind has nothing to bake.</summary>
        string BakeVerb { get; }
        /// <summary>Why a bake cannot run now, or null.</summary>
        string BakeBlock();
        string BakeWhat();
        bool BenchBake(out string msg);
        void BenchDeleted(string name);
        /// <summary>What the game holds of this kind right now, one short line.</summary>
        string InGame { get; }
    }

    /// <summary>
    /// A station whose work is one preset document of a kind (LabDisk.Kinds): it hands the
    /// bench its working text and takes back what was saved, opened or deleted.
    /// </summary>
    internal interface IPresetHost
    {
        string Kind { get; }
        string Title { get; }
        string WorkingName { get; }
        bool Unsaved { get; }
        string Serialize(string name);
        /// <summary>Null when the text reads as this kind, else why not.</summary>
        string Check(string json);
        bool Load(string json, string name, out string why);
        void Saved(string name, string json);
        void Forget(string name);
    }
}
