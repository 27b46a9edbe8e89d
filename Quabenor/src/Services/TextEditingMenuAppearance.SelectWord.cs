using System.Windows.Controls;
using System.Windows.Input;

namespace FusePlayer.Services;

internal static partial class TextEditingMenuAppearance
{
	/// <summary>
	/// Select Word is offered only when the caret touches a word that ExecuteSelectWord would select.
	/// </summary>
	private static void CanSelectWord(object sender, CanExecuteRoutedEventArgs args)
	{
		args.CanExecute = sender switch
		{
			TextBox textBox => textBox.IsEnabled && FindWord(textBox.Text, textBox.CaretIndex) is not null,
			RichTextBox richTextBox => richTextBox.IsEnabled && FindRichWord(richTextBox.CaretPosition) is not null,
			_ => false
		};
		args.Handled = true;
	}
}
