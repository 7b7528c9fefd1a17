/*
 * Wraps MessageBox.Show with a fixed button and icon set for each kind of message. Info, warning
 * and error boxes show an OK button. Question and error-with-question boxes show Yes/No and return
 * the user's choice. Overloads that take a Window make it the owner of the box.
 */
using System;
using System.Windows;
using TalraVan.Resources;

namespace TalroRio.View
{
	static class MessageBoxShower
	{
		public static void ShowInfo(string message)
		{
			MessageBox.Show(message, SyncText.InfoTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		public static void ShowInfo(Window owner, string message)
		{
			MessageBox.Show(owner, message, SyncText.InfoTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		public static void ShowWarning(string message)
		{
			MessageBox.Show(message, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		public static void ShowWarning(Window owner, string message)
		{
			MessageBox.Show(owner, message, SyncText.WarningTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		public static MessageBoxResult ShowQuestion(string message, string caption)
		{
			return MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
		}

		/// <summary>
		/// A null title falls back to the resource error title, and the same holds for the owned
		/// overload.
		/// </summary>
		public static void ShowError(string message, string title = null)
		{
			MessageBox.Show(message, title ?? SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static void ShowError(Window owner, string message, string title = null)
		{
			MessageBox.Show(owner, message, title ?? SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		public static MessageBoxResult ShowErrorWithQuestion(string message, string question)
		{
			// The message and the question are separated by one blank line, and the returned
			// result tells whether Yes or No was chosen.
			return MessageBox.Show(message + Environment.NewLine + Environment.NewLine + question, SyncText.ErrorTitle, MessageBoxButton.YesNo, MessageBoxImage.Error);
		}
	}
}
