/*
 * Keeps a RichTextBox in step with two attached properties: DocumentText holds its plain text, one
 * paragraph per line, and HighlitedLine picks a 1-based line to paint light pink. An outside
 * change to DocumentText rebuilds the document and hooks TextChanged, which writes edits back
 * through SetDocumentText. A change to HighlitedLine rebuilds the document from DocumentText with
 * backgrounds and restores the caret. Both setters mark the current thread so that their own
 * writes skip the change callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TalroRio.View
{
	public class RichTextBoxHelper : DependencyObject
	{
		#region HighlitedLine attached property

		/// <summary>
		/// Threads currently inside SetHighlitedLine or SetDocumentText; a callback running on such
		/// a thread returns at once, so a write-back never rebuilds the document.
		/// </summary>
		private static readonly HashSet<Thread> _recursionProtection = new HashSet<Thread>();

		public static int GetHighlitedLine(DependencyObject obj)
		{
			return (int)obj.GetValue(HighlitedLineProperty);
		}

		private static readonly object LockObj = new object();

		// Using a DependencyProperty as the backing store for HighlitedLine.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty HighlitedLineProperty =
			DependencyProperty.RegisterAttached("HighlitedLine", typeof(int), typeof(RichTextBoxHelper),
				new FrameworkPropertyMetadata(0,
				FrameworkPropertyMetadataOptions.AffectsRender |
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				new PropertyChangedCallback((obj, e) =>
				{
					if (_recursionProtection.Contains(Thread.CurrentThread)) return;
					var richTextBox = (RichTextBox)obj;

					// The rebuild is queued on a pool thread that runs it synchronously on the UI
					// dispatcher, so it happens after this callback has returned.
					Task.Factory.StartNew(() =>
						{
							Application.Current.Dispatcher.Invoke(() =>
							{
								lock (LockObj)
								{
									try
									{
										var flow = new FlowDocument();
										var lineNumber = GetHighlitedLine(richTextBox);

										var text = GetDocumentText(richTextBox);
										var parts = text.Split(new []{Environment.NewLine}, StringSplitOptions.None);
										var count = parts.Length;

										// Text read back from the box can end with a newline,
										// which Split turns into a trailing empty part; dropping
										// it avoids an extra blank paragraph.
										if (text.EndsWith(Environment.NewLine))
											count--;

										for (int i = 0; i < count; i++)
										{
											var paragraph = new Paragraph(new Run(parts[i]));
											TextRange textRange = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
											// lineNumber is 1-based: 3 paints index 2 pink, while
											// 0 (the default) or any value past the last line
											// leaves every line white.
											textRange.ApplyPropertyValue(TextElement.BackgroundProperty, new SolidColorBrush(i == lineNumber - 1 ? Colors.LightPink : Colors.White));
											flow.Blocks.Add(paragraph);
										}

										//запоминаем положение курсора
										var cp = richTextBox.CaretPosition.DocumentStart.GetOffsetToPosition(richTextBox.CaretPosition);

										//присваиваем размеченный документ
										richTextBox.Document = flow;

										//устанавливаем курсор на запомненное положение курсора
										richTextBox.CaretPosition = richTextBox.CaretPosition.DocumentStart;
										// Steps forward one insertion position at a time until the
										// offset reaches the saved one, so the caret lands at or
										// just past its old offset.
										while (richTextBox.CaretPosition.DocumentStart.GetOffsetToPosition(richTextBox.CaretPosition) < cp)
											richTextBox.CaretPosition = richTextBox.CaretPosition.GetNextInsertionPosition(LogicalDirection.Forward);
									}
									catch (Exception)
									{
										// On any failure the box keeps its document and the caret goes to its end.
										Application.Current.Dispatcher.Invoke(() =>
										{
											richTextBox.CaretPosition = richTextBox.Document.ContentEnd;
										});
									}
								}
							});
						}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
				})
				));

		public static void SetHighlitedLine(DependencyObject obj, int value)
		{
			
			_recursionProtection.Add(Thread.CurrentThread);
			obj.SetValue(HighlitedLineProperty, value);
			_recursionProtection.Remove(Thread.CurrentThread);
		}

		public static string GetDocumentText(DependencyObject obj)
		{
			return (string)obj.GetValue(DocumentTextProperty);
		}

		// Using a DependencyProperty as the backing store for DocumentText.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DocumentTextProperty =
			DependencyProperty.RegisterAttached("DocumentText", typeof(string), typeof(RichTextBoxHelper), new FrameworkPropertyMetadata("",
				FrameworkPropertyMetadataOptions.AffectsRender |
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				new PropertyChangedCallback((obj, e) =>
				{
					if (_recursionProtection.Contains(Thread.CurrentThread)) return;
					lock (LockObj)
					{
						var richTextBox = (RichTextBox)obj;

						try
						{
							var flow = new FlowDocument();
							// Null counts as empty and gives one empty paragraph; each
							// Environment.NewLine starts a new paragraph.
							var text = GetDocumentText(richTextBox) ?? "";
							foreach (var s in text.Split(new []{Environment.NewLine}, StringSplitOptions.None))
							{
								flow.Blocks.Add(new Paragraph(new Run(s)));
							}

							richTextBox.Document = flow;
						}
						catch (Exception)
						{
							richTextBox.Document = new FlowDocument();
						}

						// Removing before adding keeps exactly one handler on the box, however
						// often DocumentText changes.
						richTextBox.TextChanged -= OnRichTextBoxTextChanged;
						richTextBox.TextChanged += OnRichTextBoxTextChanged;
					}
				})));

		private static void OnRichTextBoxTextChanged(object sender, TextChangedEventArgs e)
		{
			lock (LockObj)
			{
				RichTextBox richTextBox = sender as RichTextBox;
				if (richTextBox != null)
				{
					var s = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd).Text;
					// The text is written back only when it differs, and through SetDocumentText,
					// whose thread mark stops the DocumentText callback from rebuilding the
					// document being edited.
					if (GetDocumentText(richTextBox) != s)
						SetDocumentText(richTextBox, s);
				}
			}
		}

		public static void SetDocumentText(DependencyObject obj, string value)
		{
			_recursionProtection.Add(Thread.CurrentThread);
			obj.SetValue(DocumentTextProperty, value);
			_recursionProtection.Remove(Thread.CurrentThread);
		}

		#endregion
	}
}
