/*
 * Asks the user to confirm an upload, with fields prefilled and editable. Only the Upload button
 * sets Confirmed and copies the edits out, so closing the window any other way leaves Confirmed
 * false and the Video properties empty.
 */
using System;
using System.Linq;
using System.Windows;
namespace WpfDash
{
    /// <summary>Confirms an upload: the title, tags and description prefilled from the session, editable.</summary>
    public partial class YtUploadWindow : Window
    {
        public YtUploadWindow(string fileName, string title, string tags, string description)
        {
            InitializeComponent();
            FileText.Text = fileName;
            TitleBox.Text = title;
            TagsBox.Text = tags;
            DescBox.Text = description;
        }

        public bool Confirmed { get; private set; }
        public string VideoTitle { get; private set; } = "";
        public string VideoDescription { get; private set; } = "";
        public string[] VideoTags { get; private set; } = Array.Empty<string>();

        private void OnUpload(object sender, RoutedEventArgs e)
        {
            VideoTitle = TitleBox.Text.Trim();
            // The description keeps its whitespace, while the title is trimmed.
            VideoDescription = DescBox.Text;
            // Tags are comma-separated, and blank entries are dropped: "a, ,b," gives ["a", "b"].
            VideoTags = TagsBox.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            Confirmed = true;
            Close();
        }
    }
}
