/*
 * A search text box that debounces typing. Every text change restarts a 500 ms timer, and
 * SearchTextChangedHandler is raised with the current text only when the timer fires with no
 * further change. A clear button is visible while the box has text; clicking it empties the box,
 * which counts as a change like any other.
 */
using System;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components
{
    public partial class AfSearchBox : AfTextBox
    {
        public event EventHandler<SearchTextChanged>? SearchTextChangedHandler;
        private ButtonSpecAny button;
        private Timer timer;

        public AfSearchBox()
        {
            InitializeComponent();

            button = new ButtonSpecAny();
            button.Click += Button_Click;
            button.ImageStates.ImageNormal = Properties.Resources.Delete_11_Grey;
            button.ImageStates.ImageTracking = Properties.Resources.Delete_11_Grey;
            button.Visible = false;
            ButtonSpecs.Add(button);

            timer = new Timer();
            timer.Tick += Timer_Tick;
            timer.Interval = 500; // Interval is set to 500 milliseconds
            TextChanged += TextBox_TextChanged;

            AutoSize = false;
            MinimumSize = new System.Drawing.Size(100, 1);

            Text = "";
            CueHint.CueHintText = "Search";
        }

        private void Button_Click(object sender, EventArgs e)
        {
            Select(0, 0);
            // Clearing the text raises TextChanged, which hides the button and schedules an event
            // carrying the empty text.
            Text = "";
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            button.Visible = Text.Length > 0;

            // Stopping and then starting restarts the countdown. So typing "abc" with less than
            // 500 ms between keys raises a single event carrying "abc".
            if (timer.Enabled)
            {
                timer.Stop();
            }

            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so the event fires once per pause instead of every 500
            // ms.
            timer.Stop();

            SearchTextChangedHandler?.Invoke(this, new SearchTextChanged(Text));
        }
    }

    /// <summary>
    /// Carries the text as it stood when the debounce timer fired.
    /// </summary>
    public class SearchTextChanged : EventArgs
    {
        public string Text { get; }

        public SearchTextChanged(string text)
        {
            Text = text;
        }
    }
}
