/*
 * WPF UserControl base for pane views; it adds Title and Description dependency properties, both
 * null by default, so XAML can set or bind a pane's heading text.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalriNia.Installer.Bootstrapper.Wizard
{
	public class WizardPane : UserControl
	{
		public static readonly DependencyProperty TitleProperty =
			DependencyProperty.Register("Title", typeof(string), typeof(WizardPane), new PropertyMetadata(null));

		public string Title
		{
			get { return (string)GetValue(TitleProperty); }

			set { SetValue(TitleProperty, value); }
		}

		public static readonly DependencyProperty DescriptionProperty =
			DependencyProperty.Register("Description", typeof(string), typeof(WizardPane), new PropertyMetadata(null));

		public string Description
		{
			get { return (string)GetValue(DescriptionProperty); }

			set { SetValue(DescriptionProperty, value); }
		}
	}
}
