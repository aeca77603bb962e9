using System.Windows.Forms;
using CommonUI.Components;

// The host's part: start Windows Forms and show the gallery of the library's controls.
Application.EnableVisualStyles();
Application.Run(new AfControlGallery());
