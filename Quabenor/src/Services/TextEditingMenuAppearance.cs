/*
 * Restyles and extends text editor context menus across the app. Initialize binds a Select Word
 * command on every TextBoxBase and runs Apply whenever a ContextMenu loads or opens. Apply only
 * touches menus on a TextBoxBase or PasswordBox that already show a known editing command. It adds
 * any missing Delete, Select Word and Select All items (TextBoxBase only), then applies styles and
 * localized headers.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace FusePlayer.Services;

internal static partial class TextEditingMenuAppearance
{
	private static readonly RoutedCommand SelectWord = new("SelectWord", typeof(TextEditingMenuAppearance));
	/// <summary>
	/// Runs of word characters joined by apostrophes or hyphens, so "don't" and "well-known" each
	/// count as one word.
	/// </summary>
	private static readonly Regex WordPattern = new(@"\w+(?:['’-]\w+)*");

	internal static void Initialize()
	{
		CommandManager.RegisterClassCommandBinding(typeof(TextBoxBase), new CommandBinding(SelectWord, ExecuteSelectWord, CanSelectWord));
		var register = new RoutedEventHandler(Apply);
		// Passing true runs the handler even for events already marked handled.
		EventManager.RegisterClassHandler(typeof(ContextMenu), FrameworkElement.LoadedEvent, register, true);
		EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, register, true);
	}

	private static void Apply(object sender, RoutedEventArgs args)
	{
		// Events routed up from nested elements are ignored, and so are menus holding no command
		// that LabelFor knows.
		if (sender is not ContextMenu menu ||
			(menu.PlacementTarget is not TextBoxBase and not PasswordBox) ||
			sender != args.OriginalSource ||
			!menu.Items.OfType<MenuItem>().Any(item => LabelFor(item.Command) is not null))
			return;

		// Items cannot be inserted while ItemsSource is set.
		if (menu.PlacementTarget is TextBoxBase editor && menu.ItemsSource is null)
			AddTextCommands(menu, editor);

		UseFuseStyle(menu, "QuabenorContextMenuStyle");
		foreach (var item in menu.Items)
		{
			switch (item)
			{
				case MenuItem menuItem:
					UseFuseStyle(menuItem, "QuabenorContextMenuItemStyle");
					// Only plain string headers are replaced, so custom header content is kept.
					if (menuItem.Header is string && LabelFor(menuItem.Command) is { } label)
						menuItem.SetCurrentValue(HeaderedItemsControl.HeaderProperty, LocalizationService.Get(label));
					break;
				case Separator separator:
					UseFuseStyle(separator, "QuabenorContextMenuSeparatorStyle");
					break;
			}
		}
	}

	private sealed class TextActionMenuItem : MenuItem
	{
		internal TextActionMenuItem(RoutedCommand command)
		{
			Command = command;
			Header = LocalizationService.Get(LabelFor(command));
		}
	}

	/// <summary>
	/// Each insertion is skipped when a matching item already exists, so repeated openings add no
	/// duplicates.
	/// </summary>
	private static void AddTextCommands(ContextMenu menu, TextBoxBase editor)
	{
		var visible = menu.Items.OfType<MenuItem>().ToArray();
		var selectAll = visible.FirstOrDefault(item => item.Command == ApplicationCommands.SelectAll);
		var selectWord = visible.FirstOrDefault(item => item.Command == SelectWord);
		if (!visible.Any(item => item.Command == EditingCommands.Delete || item.Command == ApplicationCommands.Delete))
		{
			var paste = visible.LastOrDefault(item => item.Command == ApplicationCommands.Paste);
			// Delete goes right after the last Paste, else just before Select All, else at the
			// end.
			var deleteAt = paste is null ? (selectAll is null ? menu.Items.Count : menu.Items.IndexOf(selectAll)) : menu.Items.IndexOf(paste) + 1;
			menu.Items.Insert(deleteAt, new TextActionMenuItem(EditingCommands.Delete));
		}
		if (selectWord is null)
		{
			var insertAt = selectAll is null ? menu.Items.Count : menu.Items.IndexOf(selectAll);
			// The increment keeps Select Word after the new separator.
			if (insertAt > 0 && menu.Items[insertAt - 1] is not Separator) menu.Items.Insert(insertAt++, new Separator());
			menu.Items.Insert(insertAt, new TextActionMenuItem(SelectWord));
		}
		if (selectAll is null) menu.Items.Add(new TextActionMenuItem(ApplicationCommands.SelectAll));
		foreach (var item in menu.Items.OfType<TextActionMenuItem>())
		{
			item.CommandTarget = editor;
			// CommandTarget routes the added commands to this editor; Delete stays disabled on
			// read-only editors.
			item.IsEnabled = item.Command != EditingCommands.Delete || !editor.IsReadOnly;
		}
	}

	private static void ExecuteSelectWord(object sender, ExecutedRoutedEventArgs args)
	{
		if (sender is TextBox textBox && textBox.IsEnabled && FindWord(textBox.Text, textBox.CaretIndex) is var (start, length))
			textBox.Select(start, length);
		else if (sender is RichTextBox richTextBox && richTextBox.IsEnabled && FindRichWord(richTextBox.CaretPosition) is var (wordStart, wordEnd))
			richTextBox.Selection.Select(wordStart, wordEnd);
		// Marked handled even when no word is found.
		args.Handled = true;
	}

	private static (TextPointer Start, TextPointer End)? FindRichWord(TextPointer caret)
	{
		// Only the caret's current run is searched, so a word split across formatting runs is cut
		// at the run edge. Example: before "hel" and after "lo you" give (0, 5), so startOffset is
		// -3.
		var before = caret.GetTextInRun(LogicalDirection.Backward);
		var after = caret.GetTextInRun(LogicalDirection.Forward);
		if (FindWord(before + after, before.Length) is not var (localStart, localLength)) return null;
		var startOffset = localStart - before.Length;
		var start = caret.GetPositionAtOffset(startOffset, LogicalDirection.Forward);
		var end = caret.GetPositionAtOffset(startOffset + localLength, LogicalDirection.Backward);
		return start is null || end is null ? null : (start, end);
	}

	private static (int Start, int Length)? FindWord(string text, int caret)
	{
		var start = caret;
		while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
		foreach (var match in WordPattern.EnumerateMatches(text.AsSpan(start)))
		{
			var matchStart = start + match.Index;
			if (matchStart > caret) break;
			// A caret at either edge still selects the match. Example: in "don't stop", caret 6
			// gives (6, 4) and caret 5 gives (0, 5).
			if (caret <= matchStart + match.Length) return (matchStart, match.Length);
		}
		return null;
	}

	private static void UseFuseStyle(FrameworkElement element, string key)
	{
		// A resource reference makes the element follow later changes to that resource; a missing
		// key leaves the current style.
		if (element.TryFindResource(key) is Style style && element.Style != style)
			element.SetResourceReference(FrameworkElement.StyleProperty, key);
	}

	private static string? LabelFor(ICommand? command)
	{
		// The returned strings are passed to LocalizationService.Get, and null marks a command
		// that is not relabelled.
		if (command == ApplicationCommands.Cut) return "Couper";
		if (command == ApplicationCommands.Copy) return "Copier";
		if (command == ApplicationCommands.Paste) return "Coller";
		if (command == EditingCommands.Delete || command == ApplicationCommands.Delete) return "Supprimer";
		if (command == SelectWord) return "Sélectionner";
		if (command == ApplicationCommands.SelectAll) return "Tout sélectionner";
		if (command == ApplicationCommands.Undo) return "TextMenuUndo";
		return command == ApplicationCommands.Redo ? "TextMenuRedo" : null;
	}
}
