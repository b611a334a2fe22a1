/*
 * Read-only AvalonEdit editor that shows a log string bound through LogText. When the value
 * changes, it replaces the whole document and scrolls to the last line. Each rendered line gets
 * one foreground color, chosen by keywords in the text after a leading bracketed timestamp. Ctrl+F
 * opens RuntimeLogSearchWindow for this editor. Search then does a case-insensitive, wrap-around
 * find starting from the current selection or caret, selects the match and scrolls to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ObdeNix.AIBridge.Windows;

namespace ObdeNix.AIBridge.Controls
{
    public sealed class RuntimeLogTextEditor : TextEditor
    {
        /// <summary>
        /// Defaults to an empty string. Changes reach the editor only through OnLogTextChanged,
        /// which copies the value into Document.
        /// </summary>
        public static readonly DependencyProperty LogTextProperty =
            DependencyProperty.Register(nameof(LogText), typeof(string), typeof(RuntimeLogTextEditor), new PropertyMetadata(string.Empty, OnLogTextChanged));

        public RuntimeLogTextEditor()
        {
            IsReadOnly = true;
            ShowLineNumbers = false;
            WordWrap = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            Background = Brushes.White;
            BorderThickness = new Thickness(0);
            FontFamily = new FontFamily("Consolas");
            FontSize = 13;
            // The colorizer is called for each line as it is rendered, so colors follow whatever
            // text is currently in the document.
            TextArea.TextView.LineTransformers.Add(new RuntimeLogLineColorizer());
        }

        public string LogText
        {
            get => (string)GetValue(LogTextProperty);
            set => SetValue(LogTextProperty, value);
        }

        /// <summary>
        /// Returns false for a blank keyword, an empty log or no match. Otherwise it selects the
        /// match, moves the caret, scrolls to it and returns true.
        /// </summary>
        public bool Search(string keyword, bool searchDown)
        {
            if (string.IsNullOrWhiteSpace(keyword) || string.IsNullOrEmpty(Text))
            {
                return false;
            }

            var index = searchDown ? FindNext(keyword) : FindPrevious(keyword);
            if (index < 0)
            {
                return false;
            }

            Select(index, keyword.Length);
            // Searching down leaves the caret after the match and searching up leaves it at the
            // start. The next call in the same direction then begins past the current hit.
            TextArea.Caret.Offset = searchDown ? index + keyword.Length : index;
            ScrollToLine(Document.GetLineByOffset(index).LineNumber);
            Focus();
            return true;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Base handling runs first. Ctrl+F is then marked handled so the editor does not
            // process the key again.
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                RuntimeLogSearchWindow.ShowFor(this);
                e.Handled = true;
            }
        }

        private int FindNext(string keyword)
        {
            // Starts right after the selection: a selection at 10 with length 4 starts the search
            // at 14. Past the end, the search starts again at 0.
            var startOffset = SelectionLength > 0 ? SelectionStart + SelectionLength : CaretOffset;
            if (startOffset >= Text.Length)
            {
                startOffset = 0;
            }

            var index = Text.IndexOf(keyword, startOffset, StringComparison.OrdinalIgnoreCase);
            // With no hit after the start, the search wraps to 0. For "abc abc" with the second
            // "abc" selected, the start is 7, which wraps to 0 and finds 0.
            return index < 0 && startOffset != 0
                ? Text.IndexOf(keyword, 0, StringComparison.OrdinalIgnoreCase)
                : index;
        }

        private int FindPrevious(string keyword)
        {
            // Starts one character before the selection or caret, so the backward search cannot
            // land on the current match again.
            var startOffset = SelectionLength > 0 ? SelectionStart - 1 : CaretOffset - 1;
            if (startOffset < 0)
            {
                // At the very start of the text, the search wraps to the last character.
                startOffset = Text.Length - 1;
            }

            var index = Text.LastIndexOf(keyword, startOffset, StringComparison.OrdinalIgnoreCase);
            // With no earlier hit, the search wraps and looks backward from the end of the text,
            // so a lone match is found again.
            return index < 0
                ? Text.LastIndexOf(keyword, Text.Length - 1, StringComparison.OrdinalIgnoreCase)
                : index;
        }

        private static void OnLogTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not RuntimeLogTextEditor editor)
            {
                return;
            }

            var text = e.NewValue as string ?? string.Empty;
            // An identical value is skipped, so rebinding the same text keeps the selection and
            // scroll position.
            if (string.Equals(editor.Document.Text, text, StringComparison.Ordinal))
            {
                return;
            }

            // The text is replaced whole rather than appended, and then the view jumps to the last
            // line.
            editor.Document.Text = text;
            editor.ScrollToDocumentEnd();
        }

        private void ScrollToDocumentEnd()
        {
            // Guard for a document without lines.
            if (Document.LineCount <= 0)
            {
                return;
            }

            ScrollToLine(Document.LineCount);
        }

        private sealed class RuntimeLogLineColorizer : DocumentColorizingTransformer
        {
            private static readonly Brush SuccessBrush = Brushes.Green;
            private static readonly Brush InfoBrush = Brushes.Blue;
            private static readonly Brush ErrorBrush = Brushes.Red;
            private static readonly Brush WarningBrush = Brushes.DarkOrange;
            private static readonly Brush NormalBrush = Brushes.DarkSlateGray;

            private static readonly string[] ErrorKeywords =
            [
                "error",
                "failed",
                "exception",
                "unauthorized",
                "rejected",
                "invalid"
            ];

            private static readonly string[] SuccessKeywords =
            [
                "success",
                "succeeded",
                "completed",
                "finished",
                "created and started",
                "prompt started"
            ];

            private static readonly string[] InfoKeywords =
            [
                "datasource context built",
                "execution time",
                "selected=",
                "candidates=",
                "total="
            ];

            /// <summary>
            /// Keywords match as case-insensitive substrings, so "warn" also matches inside
            /// "warnings".
            /// </summary>
            private static readonly string[] WarningKeywords =
            [
                "warning",
                "warn",
                "skipped",
                "retry"
            ];

            protected override void ColorizeLine(DocumentLine line)
            {
                var lineText = CurrentContext.Document.GetText(line);
                var contentStart = GetContentStart(lineText);
                // The timestamp part keeps the default color, and only the content after it is
                // matched and colored.
                var contentText = lineText[contentStart..];
                var brush = GetBrush(contentText);
                // The chosen brush covers from the content start to the end of the line.
                ChangeLinePart(line.Offset + contentStart, line.EndOffset, element =>
                {
                    element.TextRunProperties.SetForegroundBrush(brush);
                });
            }

            private static Brush GetBrush(string text)
            {
                // Precedence order: "request started" returns the normal color, then error,
                // success, warning and info are checked in turn. "prompt started, retry" is green
                // because success is checked before warning.
                if (text.Contains("request started", StringComparison.OrdinalIgnoreCase))
                {
                    return NormalBrush;
                }

                if (ContainsErrorKeyword(text))
                {
                    return ErrorBrush;
                }

                if (ContainsAny(text, SuccessKeywords))
                {
                    return SuccessBrush;
                }

                if (ContainsAny(text, WarningKeywords))
                {
                    return WarningBrush;
                }

                if (ContainsAny(text, InfoKeywords))
                {
                    return InfoBrush;
                }

                return NormalBrush;
            }

            private static int GetContentStart(string text)
            {
                if (!text.StartsWith("[", StringComparison.Ordinal))
                {
                    return 0;
                }

                // Uses the first ']' in the line. For "[12:00:01]  failed", ']' is at 9, and
                // skipping two spaces gives a content start of 12.
                var timestampEnd = text.IndexOf(']');
                if (timestampEnd < 0)
                {
                    return 0;
                }

                var contentStart = timestampEnd + 1;
                while (contentStart < text.Length && char.IsWhiteSpace(text[contentStart]))
                {
                    contentStart++;
                }

                return contentStart;
            }

            private static bool ContainsAny(string text, IEnumerable<string> keywords)
            {
                return keywords.Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            private static bool ContainsErrorKeyword(string text)
            {
                // "failed" is left out here and handled below, so that zero counts do not turn a
                // line red.
                if (ErrorKeywords
                    .Where(keyword => !string.Equals(keyword, "failed", StringComparison.OrdinalIgnoreCase))
                    .Any(keyword => text.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                if (!text.Contains("failed", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // "total=5 failed=0" is not an error; it falls through to the info keyword
                // "total=" and is blue. "failed=2" is red.
                return !text.Contains("failed=0", StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("failed: 0", StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("failed 0", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

}
