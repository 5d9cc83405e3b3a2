/*
 * Gathers small shared pieces for the main window: brand colours, a blank batch recipe factory,
 * creation option names and a process-creation lock. It also holds a probe for drive and file
 * facts and plain data holders for table review rows and prepared print pages.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace Lorvidex {
    /// <summary>The brand colours the window paints with.</summary>
    internal static class LorvidexBrandPalette {
        /// <summary>
        /// Color.FromRgb gives fully opaque colours with alpha 255, so none of these carries
        /// transparency.
        /// </summary>
        internal static readonly Color Ink = Color.FromRgb(0x1F, 0x2A, 0x37);
        internal static readonly Color Accent = Color.FromRgb(0x25, 0x63, 0xEB);
        internal static readonly Color Muted = Color.FromRgb(0x5B, 0x64, 0x72);
        internal static readonly Color MutedSoft = Color.FromRgb(0xCB, 0xD5, 0xE1);
    }

    internal static class BatchRecipeLibrary {
        /// <summary>An empty recipe draft of the named schema.</summary>
        internal static Dictionary<string, object> NewRecipe(string schema) {
            // Each call builds a new dictionary and a new empty steps array, so filling one draft
            // never changes another.
            return new Dictionary<string, object> { { "schema", schema }, { "name", "" }, { "steps", new object[0] } };
        }
    }

    internal static class CreationPreparation {
        internal const string Text = "Text";
        internal const string A4 = "A4";
    }

    /// <summary>Held while any PDF worker process is created, so no two start at once.</summary>
    internal static class WorkerLaunch {
        /// <summary>
        /// Static readonly, so every caller in the AppDomain locks the same object; locking any
        /// other object would not keep two launches apart.
        /// </summary>
        internal static readonly object ProcessCreationGate = new object();
    }

    /// <summary>
    /// Callers ask this interface rather than the file system directly, so any implementation can
    /// answer drive type and attribute questions.
    /// </summary>
    internal interface ILocalInputProbe {
        DriveType Drive(string root);
        FileAttributes Attributes(string path);
    }

    /// <summary>
    /// Values is settable and stays null until assigned.
    /// </summary>
    internal sealed class TableReviewRow { internal string[] Values { get; set; } }

    internal sealed class PreparedPrintPage {
        internal double WidthPoints, HeightPoints;
        internal string Path;
    }

    // State of window features whose code is not part of this source (the PDF engine and its views).
    internal sealed class BatchRow { }
    internal sealed class ExchangeState { }
    internal sealed class CommentImportState { }
    internal sealed class CommentImportDialog { }
    internal sealed class CsvFormsDialog { }
    internal sealed class DocumentTab { }
    internal sealed class FindContext { }
    internal sealed class FormSuggestionReview { }
    internal sealed class HomeSnapshot { }
    internal sealed class MarkupDraft { }
    internal sealed class MarkupPanel { }
    internal sealed class MarkupGesture { }
    internal sealed class OcrReviewState { }
    internal sealed class InsertionDraft { }
    internal sealed class ReplyDraftState { }
    internal sealed class RadioDraftChoice { }
    internal sealed class ReadingTarget { }
    internal sealed class RedactionDraft { }
    internal sealed class ReviewDecisionState { }
    internal sealed class SaveCopiesDialog { }
    internal sealed class SavedGroupRow { }
    internal sealed class SavedGroupTabChoice { }
    internal sealed class ThumbnailPage { }
    internal sealed class ViewTrail { }
    internal sealed class WatchedWorkerLease { }
    internal sealed class WatchedFolderView { }
}
