/*
 * Shows a format string as an editable rich text box in which each substring matching the token
 * pattern becomes an inline button (a "block") and the rest stays plain text. Setting Format
 * rebuilds the document through Render. Every user edit is serialized back by Changed, which
 * raises FormatChanged only when the string really differs. _updating suppresses that
 * serialization while the document is rebuilt or changed in a batch, so each batch is serialized
 * once afterwards. Blocks can come from InsertToken at the last caret, or from drags off outside
 * buttons. They can be dragged within the editor, moved one step by the arrow tools, or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>Format picker made of ordinary tokens rather than exposed codes.</summary>
internal sealed class RenameFormatEditor : StackPanel
{
    /// <summary>
    /// Custom drag data key. The drop handler treats a TokenDrag under this key as a block and
    /// falls back to plain Unicode text otherwise.
    /// </summary>
    private const string DragFormat = "Quabenor.RenameFormatToken";
    /// <summary>
    /// Decides which substrings become blocks. IsToken additionally requires the match to cover the
    /// whole string.
    /// </summary>
    private readonly Regex _tokens;
    /// <summary>
    /// Maps a block's syntax to its display text. It is called on every SetLabel, so
    /// RefreshTokenLabels picks up new labels.
    /// </summary>
    private readonly Func<string, string> _label;
    private readonly Button _left, _right, _remove;
    /// <summary>
    /// The block the toolbar acts on. After edits it can be detached (Parent null), which
    /// UpdateTools treats as no selection.
    /// </summary>
    private InlineUIContainer? _selected;
    /// <summary>
    /// Last known caret, kept so InsertToken still has an insertion point after focus has moved to
    /// an outside button.
    /// </summary>
    private TextPointer? _caret;
    private bool _updating;

    internal event EventHandler? FormatChanged;
    internal event Action<string>? TokenInvoked;

    /// <summary>
    /// Assigning the current value does nothing. Any other value rebuilds the whole document, and
    /// because Render holds _updating, Changed calls during that rebuild return early.
    /// </summary>
    internal string Format { get => _format; set
    {
        if (_format == value) return;
        _format = value;
        Render();
    }}
    private readonly RichTextBox _editor = new();
    private string _format = "";

    internal RenameFormatEditor(bool numbering, Func<string, string> label)
    {
        _label = label;
        // Chooses between two fixed block sets: the two percent-delimited names, or a braced
        // letter word with an optional colon-and-zeros suffix such as "{Index:000}".
        _tokens = new Regex(numbering
            ? @"%name%|%num%"
            : @"\{[A-Za-zÀ-ÿ]+(?::0+)?\}", RegexOptions.CultureInvariant);
        _editor.SetResourceReference(StyleProperty, "FuseRenameFormatInput");
        _editor.MinHeight = 82;
        _editor.MaxHeight = 142;
        _editor.IsDocumentEnabled = true;
        _editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _editor.AllowDrop = true;
        // One margin-free paragraph. EndPosition and Serialize look at paragraphs, so the document
        // is kept to a single line of inlines.
        _editor.Document = new FlowDocument(new Paragraph { Margin = new Thickness(0) }) {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI Variable Text"),
            FontSize = 13,
        };
        // Bullets and numbering are disabled and marked handled, because Serialize reads only
        // top-level paragraphs and list content would drop out of the format.
        foreach (var command in new[] { EditingCommands.ToggleBullets, EditingCommands.ToggleNumbering })
        {
            void Executed(object _, ExecutedRoutedEventArgs args) => args.Handled = true;
            void CanExecute(object _, CanExecuteRoutedEventArgs args) { args.CanExecute = false; args.Handled = true; }

            _editor.CommandBindings.Add(new CommandBinding(command, Executed, CanExecute));
        }
        AutomationProperties.SetName(_editor, LocalizationService.Get("Composer le format avec des blocs et du texte"));
        var menu = new ContextMenu();
        menu.SetResourceReference(StyleProperty, "QuabenorContextMenuStyle");
        foreach (var (caption, command) in new[] {
            ("Annuler", ApplicationCommands.Undo), ("Rétablir", ApplicationCommands.Redo),
            ("Couper", ApplicationCommands.Cut), ("Copier", ApplicationCommands.Copy),
            ("Coller", ApplicationCommands.Paste), ("Tout sélectionner", ApplicationCommands.SelectAll),
        })
        {
            // Each item targets the editor explicitly so the command acts on it from the menu
            // popup.
            menu.Items.Add(new MenuItem {
                Header = LocalizationService.Get(caption), Command = command, CommandTarget = _editor,
            });
        }
        _editor.ContextMenu = menu;
        _editor.TextChanged += (_, _) => Changed();
        _editor.SelectionChanged += (_, _) => _caret = _editor.CaretPosition;
        _editor.PreviewKeyDown += (_, args) =>
        {
            // Enter inserts a space instead of a new paragraph, keeping the format on one line.
            if (args.Key == Key.Enter) { args.Handled = true; InsertText(" "); }
        };
        // Paste is always cancelled. Only Unicode text is re-inserted, flattened by SingleLine, so
        // pasting anything without text changes nothing.
        DataObject.AddPastingHandler(_editor, (_, args) =>
        {
            var text = args.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            if (text is not null) InsertText(SingleLine(text));
            args.CancelCommand();
        });
        _editor.PreviewDragOver += (_, args) =>
        {
            args.Effects = args.Data.GetDataPresent(DragFormat) || args.Data.GetDataPresent(DataFormats.UnicodeText)
                ? DragDropEffects.Copy : DragDropEffects.None;
            args.Handled = true;
        };
        _editor.PreviewDrop += (_, args) =>
        {
            args.Handled = true;
            // Snaps to the nearest position under the pointer, or uses the end of the text when
            // there is none.
            var position = _editor.GetPositionFromPoint(args.GetPosition(_editor), true) ?? EndPosition;
            // The payload's syntax is checked again with IsToken, so a block whose syntax does not
            // fully match this editor's pattern is not inserted.
            if (args.Data.GetData(DragFormat) is TokenDrag { Syntax: var syntax } token && IsToken(syntax))
            {
                // Dropping a block onto itself is ignored; removing it and then inserting at a
                // pointer inside it would misplace it.
                if (ReferenceEquals(token.Owner, this) && token.Inline is { } inside
                    && position.CompareTo(inside.ElementStart) >= 0 && position.CompareTo(inside.ElementEnd) <= 0)
                    return;
                // Removal and insertion run in one change block with _updating set, so the format
                // is serialized once afterwards. When the payload has no owner (an outside
                // button), nothing is removed and the drop acts as a copy.
                _updating = true;
                _editor.BeginChange();
                try
                {
                    if (ReferenceEquals(token.Owner, this) && token.Inline is { } moved) RemoveInline(moved);
                    AddToken(syntax, position);
                }
                finally { _editor.EndChange(); _updating = false; }
                Changed();
                _editor.Focus();
            }
            else if (args.Data.GetData(DataFormats.UnicodeText) is string text)
            {
                _editor.CaretPosition = position;
                InsertText(SingleLine(text));
            }
        };
        Children.Add(_editor);
        var tools = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        _left = Tool("←", "Déplacer le bloc sélectionné vers la gauche");
        _right = Tool("→", "Déplacer le bloc sélectionné vers la droite");
        _remove = Tool("Retirer le bloc", "Retirer le bloc sélectionné");
        _left.Click += (_, _) => MoveSelected(true);
        _right.Click += (_, _) => MoveSelected(false);
        _remove.Click += (_, _) =>
        {
            // Does nothing without a selection. Otherwise the block is detached and the selection
            // cleared, which disables all three tools in UpdateTools.
            if (_selected is null) return;
            RemoveInline(_selected);
            _selected = null;
            Changed();
            _editor.Focus();
        };
        tools.Children.Add(_left);
        tools.Children.Add(_right);
        tools.Children.Add(_remove);
        Children.Add(tools);
        UpdateTools();
    }

    /// <summary>
    /// Turns every line break and tab into a space, e.g. "a\r\nb\tc" becomes "a b c".
    /// </summary>
    private static string SingleLine(string text) =>
        text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

    private bool IsToken(string text)
    {
        // A partial match is rejected: with numbering, "%name%x" matches "%name%", but that
        // differs from the input.
        Match match = _tokens.Match(text);
        return match.Success && match.Value == text;
    }

    internal void InsertToken(string syntax)
    {
        // Ignored for syntax this editor would not render as a block, or while disabled.
        if (!IsToken(syntax) || !IsEnabled) return;
        var position = _caret ?? EndPosition;
        _updating = true;
        _editor.BeginChange();
        try { AddToken(syntax, position); }
        finally { _editor.EndChange(); _updating = false; }
        Changed();
        _editor.Focus();
    }

    internal void InsertText(string text)
    {
        if (!IsEnabled) return;
        // Replaces whatever is selected, including any blocks inside the selection. The explicit
        // Changed call follows the one TextChanged may already have made; a repeat finds the same
        // format and only refreshes the tools.
        _editor.Selection.Text = SingleLine(text);
        _caret = _editor.CaretPosition;
        Changed();
        _editor.Focus();
    }

    /// <summary>
    /// The payload has no owner or inline, so dropping it copies the block.
    /// </summary>
    internal void EnableTokenDrag(Button button, string syntax) => AttachDrag(
        button,
        () => new TokenDrag(null, null, syntax));

    private void AttachDrag(Button button, Func<TokenDrag> token)
    {
        Point? origin = null;
        // Preview events record the press point so a drag can begin before the button's own click
        // handling.
        button.PreviewMouseLeftButtonDown += (_, args) => origin = args.GetPosition(button);
        button.PreviewMouseMove += (_, args) =>
        {
            if (origin is not { } start || args.LeftButton != MouseButtonState.Pressed) return;
            var delta = args.GetPosition(button) - start;
            // The drag starts only once movement reaches the system drag distance on either axis.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared first so one press starts at most one drag. The payload is built only at
            // this point.
            origin = null;
            DragDrop.DoDragDrop(button, new DataObject(DragFormat, token()), DragDropEffects.Copy);
        };
        button.PreviewMouseLeftButtonUp += (_, _) => origin = null;
    }

    /// <summary>
    /// Builds a block button whose Tag holds the syntax Serialize writes back, inserted at the
    /// nearest forward insertion position. It selects the new block and puts the caret after it,
    /// but leaves Changed to its callers.
    /// </summary>
    private InlineUIContainer AddToken(string syntax, TextPointer position)
    {
        var text = new TextBlock {
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "IconAccentBrush");
        var button = Tool("", "Modifier ou consulter ce bloc");
        // Swaps the text brush when the button is disabled.
        button.IsEnabledChanged += (_, _) => text.SetResourceReference(
            TextBlock.ForegroundProperty, button.IsEnabled ? "IconAccentBrush" : "TextDisabled");
        button.Content = text;
        button.Padding = new Thickness(7, 3, 7, 3);
        var inline = new InlineUIContainer(button, position.GetInsertionPosition(LogicalDirection.Forward)) {
            BaselineAlignment = BaselineAlignment.Center,
            Tag = syntax,
        };
        // A click selects the block, reports its syntax, and moves the caret after it, so the next
        // InsertToken lands right behind it.
        button.Click += (_, _) =>
        {
            _selected = inline;
            UpdateTools();
            TokenInvoked?.Invoke(syntax);
            _caret = inline.ElementEnd;
        };
        // The payload carries this editor and the inline, so a drop here moves the block instead
        // of copying it.
        AttachDrag(button, () => new TokenDrag(this, inline, syntax));
        SetLabel(inline);
        _selected = inline;
        _caret = inline.ElementEnd;
        UpdateTools();
        return inline;
    }

    private void SetLabel(InlineUIContainer inline)
    {
        // Skips containers not built the way AddToken builds them.
        if (inline.Tag is not string syntax || inline.Child is not Button button
            || button.Content is not TextBlock text) return;
        var label = _label(syntax);
        text.Text = label;
        button.ToolTip = label + "\n" + LocalizationService.Get("Cliquer pour modifier ou consulter. Glisser pour déplacer.");
        AutomationProperties.SetName(button, label);
    }

    internal void RefreshTokenLabels()
    {
        foreach (var paragraph in _editor.Document.Blocks.OfType<Paragraph>())
        foreach (var inline in Tokens(paragraph.Inlines))
            SetLabel(inline);
    }

    /// <summary>
    /// Recurses into spans so blocks nested by editing are still found.
    /// </summary>
    private static IEnumerable<InlineUIContainer> Tokens(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is InlineUIContainer token) yield return token;
            else if (inline is Span span)
                foreach (var nested in Tokens(span.Inlines))
                    yield return nested;
        }
    }

    /// <summary>
    /// Falls back to the document end when the last block is not a paragraph.
    /// </summary>
    private TextPointer EndPosition => _editor.Document.Blocks.LastBlock is Paragraph paragraph
        ? paragraph.ContentEnd : _editor.Document.ContentEnd;

    /// <summary>
    /// Splits _format around pattern matches, e.g. "Photo {Index:00} x" becomes the text "Photo ",
    /// a block "{Index:00}" and the text " x".
    /// </summary>
    private void Render()
    {
        _updating = true;
        try
        {
            _editor.Document.Blocks.Clear();
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            _editor.Document.Blocks.Add(paragraph);
            int cursor = 0;
            foreach (Match match in _tokens.Matches(_format))
            {
                if (match.Index > cursor)
                    paragraph.Inlines.Add(new Run(_format[cursor..match.Index]));
                // Each AddToken selects its block, so the selection is reset after the loop.
                AddToken(match.Value, paragraph.ContentEnd);
                cursor = match.Index + match.Length;
            }
            if (cursor < _format.Length) paragraph.Inlines.Add(new Run(_format[cursor..]));
            _selected = null;
            _caret = paragraph.ContentEnd;
            UpdateTools();
        }
        finally { _updating = false; }
    }

    private static void Serialize(InlineCollection inlines, StringBuilder text)
    {
        foreach (var inline in inlines)
        {
            // Text runs add their text, blocks add their syntax, spans recurse and line breaks
            // become a space. Any other inline type adds nothing.
            if (inline is Run run) text.Append(run.Text);
            else if (inline is InlineUIContainer { Tag: string syntax }) text.Append(syntax);
            else if (inline is Span span) Serialize(span.Inlines, text);
            else if (inline is LineBreak) text.Append(' ');
        }
    }

    private void Changed()
    {
        if (_updating) return;
        var builder = new StringBuilder();
        foreach (var paragraph in _editor.Document.Blocks.OfType<Paragraph>())
            Serialize(paragraph.Inlines, builder);
        string next = builder.ToString();
        // FormatChanged is raised only when the serialized string differs from the stored one.
        if (next != _format) { _format = next; FormatChanged?.Invoke(this, EventArgs.Empty); }
        UpdateTools();
    }

    private void MoveSelected(bool backwards)
    {
        var token = _selected;
        if (token?.Parent is null) return;
        var anchor = backwards ? token.PreviousInline : token.NextInline;
        if (anchor is null) return;
        // Next to a text run, the block moves by one insertion position into it. With "ab[X]",
        // moving left gives "a[X]b". Next to any other inline, it jumps over that inline whole.
        var position = anchor is Run
            ? (backwards ? anchor.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward)
                : anchor.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward))
            : (backwards ? anchor.ElementStart : anchor.ElementEnd);
        if (position is null) return;
        _updating = true;
        _editor.BeginChange();
        // A new container replaces the old one, and the new one becomes the selection.
        try { RemoveInline(token); _selected = AddToken((string)token.Tag, position); }
        finally { _editor.EndChange(); _updating = false; }
        Changed();
        _editor.Focus();
    }

    private static void RemoveInline(Inline inline)
    {
        // Only paragraph or span parents are handled; any other parent leaves the inline in place.
        if (inline.Parent is Paragraph paragraph) paragraph.Inlines.Remove(inline);
        else if (inline.Parent is Span span) span.Inlines.Remove(inline);
    }

    private void UpdateTools()
    {
        // The arrows need an attached selection with a neighbouring inline on that side; Remove
        // needs only the attached selection.
        bool has = _selected?.Parent is not null;
        _left.IsEnabled = has && _selected!.PreviousInline is not null;
        _right.IsEnabled = has && _selected!.NextInline is not null;
        _remove.IsEnabled = has;
    }

    private static Button Tool(string caption, string description)
    {
        // The caption and description are localized, and the description also serves as the
        // tooltip and the automation name.
        var button = new Button { Content = LocalizationService.Get(caption) };
        button.Margin = new Thickness(0, 0, 5, 0);
        button.MinHeight = 30;
        button.Padding = new Thickness(8, 3, 8, 3);
        button.ToolTip = LocalizationService.Get(description);
        button.SetResourceReference(StyleProperty, "FuseButton");
        AutomationProperties.SetName(button, LocalizationService.Get(description));
        return button;
    }

    /// <summary>
    /// Owner and Inline are null for drags that start on outside buttons.
    /// </summary>
    private sealed record TokenDrag(RenameFormatEditor? Owner, InlineUIContainer? Inline, string Syntax);
}
