#pragma warning disable CA1720
using System.ComponentModel;

namespace Mosaic.App;

/// <summary>
/// DebuggerNonUserCode makes the debugger treat these accessors as external code, so with Just My
/// Code enabled, stepping into a property such as Strings.Save returns straight to the caller
/// instead of entering the getter.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Strings {
    
    /// <summary>
    /// Cached manager that stays null until the first read of ResourceManager; the text properties
    /// never touch this field directly and always go through that getter, which is what guarantees
    /// it has been created.
    /// </summary>
    private static global::System.Resources.ResourceManager resourceMan;
    
    /// <summary>
    /// Culture override passed to every GetString call. While it is null, each lookup resolves
    /// against the thread's current UI culture at the moment of the read, so changing that UI
    /// culture takes effect without touching this field.
    /// </summary>
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    /// <summary>
    /// Being internal, this constructor stops code outside the assembly from creating an instance;
    /// an instance would carry no state anyway, because every member of the class is static.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Strings() {
    }

    /// <summary>
    /// Marked Advanced so that default completion lists favour the typed properties below over raw
    /// key lookups.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
        get {
            // Lazy creation happens on first use; ReferenceEquals compares identity, so no
            // overloaded equality operator can affect the test, and later reads skip straight to
            // the return.
            if (object.ReferenceEquals(resourceMan, null)) {
                // The base name must equal the embedded resource's root name, namespace plus file
                // name, e.g. Mosaic.App.Strings.resources for neutral text; if they differ, the
                // first GetString call throws MissingManifestResourceException. Passing this
                // type's assembly tells the manager where the neutral resources live and, by the
                // usual satellite convention, where culture-specific sets such as
                // Mosaic.App.Strings.fr.resources are found.
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Mosaic.App.Strings", typeof(Mosaic.App.Strings).Assembly);
                // Assigning through a local means the field goes from null straight to a fully
                // constructed manager, never to a partly built one.
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    /// <summary>
    /// Setting this is global, not per thread: for example, after Culture = new CultureInfo("de"),
    /// Strings.Cancel reads the German entry on every thread until Culture is set back to null.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
    
    /// <summary>
    /// Every text property has this shape: the key is the property's own name, looked up in the
    /// culture chosen by Culture. A missing localised entry falls back along the culture's parents,
    /// e.g. de-AT, then de, then the neutral resources. A key absent from all of them yields null
    /// rather than an exception, so renaming a property without renaming its resource key silently
    /// returns null.
    /// </summary>
    public static string About {
        get {
            return ResourceManager.GetString("About", resourceCulture);
        }
    }
    
    public static string Accept {
        get {
            return ResourceManager.GetString("Accept", resourceCulture);
        }
    }
    
    public static string AvoidRepeats {
        get {
            return ResourceManager.GetString("AvoidRepeats", resourceCulture);
        }
    }
    
    public static string BandUnused {
        get {
            return ResourceManager.GetString("BandUnused", resourceCulture);
        }
    }
    
    public static string Cancel {
        get {
            return ResourceManager.GetString("Cancel", resourceCulture);
        }
    }
    
    public static string Choose {
        get {
            return ResourceManager.GetString("Choose", resourceCulture);
        }
    }
    
    public static string ChooseLibrary {
        get {
            return ResourceManager.GetString("ChooseLibrary", resourceCulture);
        }
    }
    
    public static string ChooseTarget {
        get {
            return ResourceManager.GetString("ChooseTarget", resourceCulture);
        }
    }
    
    public static string Close {
        get {
            return ResourceManager.GetString("Close", resourceCulture);
        }
    }
    
    public static string CollapseDuplicates {
        get {
            return ResourceManager.GetString("CollapseDuplicates", resourceCulture);
        }
    }
    
    public static string ColourCorrection {
        get {
            return ResourceManager.GetString("ColourCorrection", resourceCulture);
        }
    }
    
    public static string DeltaE {
        get {
            return ResourceManager.GetString("DeltaE", resourceCulture);
        }
    }
    
    public static string DiagnosticsTitle {
        get {
            return ResourceManager.GetString("DiagnosticsTitle", resourceCulture);
        }
    }
    
    public static string DropFolder {
        get {
            return ResourceManager.GetString("DropFolder", resourceCulture);
        }
    }
    
    public static string DropPhotograph {
        get {
            return ResourceManager.GetString("DropPhotograph", resourceCulture);
        }
    }
    
    public static string Export {
        get {
            return ResourceManager.GetString("Export", resourceCulture);
        }
    }
    
    /// <summary>
    /// Keys match case-sensitively because IgnoreCase is never set in this file, so "Export",
    /// "ExportCancelled", "Exported" and "ExportMosaic" are four independent entries, and each must
    /// exist in the neutral resource file.
    /// </summary>
    public static string ExportCancelled {
        get {
            return ResourceManager.GetString("ExportCancelled", resourceCulture);
        }
    }
    
    public static string Exported {
        get {
            return ResourceManager.GetString("Exported", resourceCulture);
        }
    }
    
    public static string ExportMosaic {
        get {
            return ResourceManager.GetString("ExportMosaic", resourceCulture);
        }
    }
    
    public static string FileGone {
        get {
            return ResourceManager.GetString("FileGone", resourceCulture);
        }
    }
    
    /// <summary>
    /// A null from a missing key would pass unnoticed into whatever consumes it, so each FileType*
    /// key needs a neutral entry even if no translation provides one.
    /// </summary>
    public static string FileTypeImages {
        get {
            return ResourceManager.GetString("FileTypeImages", resourceCulture);
        }
    }
    
    public static string FileTypeProject {
        get {
            return ResourceManager.GetString("FileTypeProject", resourceCulture);
        }
    }
    
    public static string FileTypeText {
        get {
            return ResourceManager.GetString("FileTypeText", resourceCulture);
        }
    }
    
    public static string FirstRunPrompt {
        get {
            return ResourceManager.GetString("FirstRunPrompt", resourceCulture);
        }
    }
    
    public static string FolderGone {
        get {
            return ResourceManager.GetString("FolderGone", resourceCulture);
        }
    }
    
    public static string FolderOfPhotographs {
        get {
            return ResourceManager.GetString("FolderOfPhotographs", resourceCulture);
        }
    }
    
    public static string ImportWordList {
        get {
            return ResourceManager.GetString("ImportWordList", resourceCulture);
        }
    }
    
    public static string InspectorAsked {
        get {
            return ResourceManager.GetString("InspectorAsked", resourceCulture);
        }
    }
    
    public static string InspectorGot {
        get {
            return ResourceManager.GetString("InspectorGot", resourceCulture);
        }
    }
    
    public static string InternalError {
        get {
            return ResourceManager.GetString("InternalError", resourceCulture);
        }
    }
    
    /// <summary>
    /// The five Library* entries are independent keys; nothing in this class chooses among them, so
    /// deciding which message applies is left to the caller.
    /// </summary>
    public static string LibraryFromCache {
        get {
            return ResourceManager.GetString("LibraryFromCache", resourceCulture);
        }
    }
    
    public static string LibraryIndexed {
        get {
            return ResourceManager.GetString("LibraryIndexed", resourceCulture);
        }
    }
    
    public static string LibraryPartlyCached {
        get {
            return ResourceManager.GetString("LibraryPartlyCached", resourceCulture);
        }
    }
    
    public static string LibraryReindexed {
        get {
            return ResourceManager.GetString("LibraryReindexed", resourceCulture);
        }
    }
    
    public static string LibraryWithoutCache {
        get {
            return ResourceManager.GetString("LibraryWithoutCache", resourceCulture);
        }
    }
    
    public static string LicencesNote {
        get {
            return ResourceManager.GetString("LicencesNote", resourceCulture);
        }
    }
    
    public static string LicencesTitle {
        get {
            return ResourceManager.GetString("LicencesTitle", resourceCulture);
        }
    }

    public static string LocationUnwritable {
        get {
            return ResourceManager.GetString("LocationUnwritable", resourceCulture);
        }
    }
    
    public static string LongestEdge {
        get {
            return ResourceManager.GetString("LongestEdge", resourceCulture);
        }
    }
    
    public static string LongestEdgeInches {
        get {
            return ResourceManager.GetString("LongestEdgeInches", resourceCulture);
        }
    }

    public static string Magic {
        get {
            return ResourceManager.GetString("Magic", resourceCulture);
        }
    }
    
    /// <summary>
    /// MeanDeltaE, WorstDeltaE and DeltaE are three separate lookups; no shared text or formatting
    /// is applied between them here.
    /// </summary>
    public static string MeanDeltaE {
        get {
            return ResourceManager.GetString("MeanDeltaE", resourceCulture);
        }
    }
    
    public static string Open {
        get {
            return ResourceManager.GetString("Open", resourceCulture);
        }
    }
    
    public static string PhotographsUnused {
        get {
            return ResourceManager.GetString("PhotographsUnused", resourceCulture);
        }
    }
    
    public static string PhotoToRecreate {
        get {
            return ResourceManager.GetString("PhotoToRecreate", resourceCulture);
        }
    }
    
    public static string PreviewSummary {
        get {
            return ResourceManager.GetString("PreviewSummary", resourceCulture);
        }
    }
    
    public static string ProjectInvalid {
        get {
            return ResourceManager.GetString("ProjectInvalid", resourceCulture);
        }
    }
    
    public static string Quit {
        get {
            return ResourceManager.GetString("Quit", resourceCulture);
        }
    }
    
    public static string QuotedLabel {
        get {
            return ResourceManager.GetString("QuotedLabel", resourceCulture);
        }
    }
    
    public static string ReadLicences {
        get {
            return ResourceManager.GetString("ReadLicences", resourceCulture);
        }
    }
    
    public static string ResolutionDpi {
        get {
            return ResourceManager.GetString("ResolutionDpi", resourceCulture);
        }
    }
    
    public static string ResolutionEstimate {
        get {
            return ResourceManager.GetString("ResolutionEstimate", resourceCulture);
        }
    }
    
    public static string Save {
        get {
            return ResourceManager.GetString("Save", resourceCulture);
        }
    }
    
    public static string Saved {
        get {
            return ResourceManager.GetString("Saved", resourceCulture);
        }
    }
    
    public static string SaveProject {
        get {
            return ResourceManager.GetString("SaveProject", resourceCulture);
        }
    }
    
    public static string SectionGrid {
        get {
            return ResourceManager.GetString("SectionGrid", resourceCulture);
        }
    }
    
    public static string SectionMatching {
        get {
            return ResourceManager.GetString("SectionMatching", resourceCulture);
        }
    }
    
    public static string SectionSource {
        get {
            return ResourceManager.GetString("SectionSource", resourceCulture);
        }
    }
    
    public static string SizePixels {
        get {
            return ResourceManager.GetString("SizePixels", resourceCulture);
        }
    }
    
    public static string SizePrint {
        get {
            return ResourceManager.GetString("SizePrint", resourceCulture);
        }
    }
    
    /// <summary>
    /// Each Stage* read performs a fresh lookup. ResourceManager caches the resource sets it has
    /// loaded, so repeated reads cost an in-memory lookup rather than a file read, yet the returned
    /// string always reflects Culture at the moment of the read.
    /// </summary>
    public static string StageComposite {
        get {
            return ResourceManager.GetString("StageComposite", resourceCulture);
        }
    }
    
    public static string StageGrid {
        get {
            return ResourceManager.GetString("StageGrid", resourceCulture);
        }
    }
    
    public static string StageIndex {
        get {
            return ResourceManager.GetString("StageIndex", resourceCulture);
        }
    }
    
    public static string StageLibrary {
        get {
            return ResourceManager.GetString("StageLibrary", resourceCulture);
        }
    }
    
    public static string StageMatch {
        get {
            return ResourceManager.GetString("StageMatch", resourceCulture);
        }
    }
    
    public static string StageText {
        get {
            return ResourceManager.GetString("StageText", resourceCulture);
        }
    }
    
    public static string TargetRereads {
        get {
            return ResourceManager.GetString("TargetRereads", resourceCulture);
        }
    }
    
    public static string TextInGaps {
        get {
            return ResourceManager.GetString("TextInGaps", resourceCulture);
        }
    }

    public static string TextNever {
        get {
            return ResourceManager.GetString("TextNever", resourceCulture);
        }
    }

    public static string TextPreviewDiffers {
        get {
            return ResourceManager.GetString("TextPreviewDiffers", resourceCulture);
        }
    }
    
    public static string TextTiles {
        get {
            return ResourceManager.GetString("TextTiles", resourceCulture);
        }
    }
    
    public static string TextWhereverHelpful {
        get {
            return ResourceManager.GetString("TextWhereverHelpful", resourceCulture);
        }
    }
    
    public static string TilesAcross {
        get {
            return ResourceManager.GetString("TilesAcross", resourceCulture);
        }
    }
    
    public static string UsageCounts {
        get {
            return ResourceManager.GetString("UsageCounts", resourceCulture);
        }
    }
    
    public static string UsageTitle {
        get {
            return ResourceManager.GetString("UsageTitle", resourceCulture);
        }
    }
    
    public static string UseTargetProxy {
        get {
            return ResourceManager.GetString("UseTargetProxy", resourceCulture);
        }
    }
    
    public static string Variety {
        get {
            return ResourceManager.GetString("Variety", resourceCulture);
        }
    }

    /// <summary>
    /// The string is returned as stored. Since no property here takes arguments, any
    /// composite-format placeholders in the resource have to be filled by the caller, for instance
    /// with string.Format.
    /// </summary>
    public static string VersionLabel {
        get {
            return ResourceManager.GetString("VersionLabel", resourceCulture);
        }
    }

    public static string WordList {
        get {
            return ResourceManager.GetString("WordList", resourceCulture);
        }
    }
    
    public static string WordListHint {
        get {
            return ResourceManager.GetString("WordListHint", resourceCulture);
        }
    }
    
    public static string WordListShort {
        get {
            return ResourceManager.GetString("WordListShort", resourceCulture);
        }
    }
    
    public static string WorstDeltaE {
        get {
            return ResourceManager.GetString("WorstDeltaE", resourceCulture);
        }
    }
    
    /// <summary>
    /// Final accessor. A key added to the resource file needs a matching property here; otherwise
    /// it can be read only through ResourceManager.GetString with the literal key and the current
    /// Culture.
    /// </summary>
    public static string WriteManifest {
        get {
            return ResourceManager.GetString("WriteManifest", resourceCulture);
        }
    }
}
