/*
 * Builds a fixed-size board dialog entirely in code: a label naming the board, a list of its
 * sources' types, and a Finish button. Finish saves the board, sets DialogResult to OK and closes
 * the form.
 */
using System.Drawing;
using System.Windows.Forms;
using TVServices.Core;

namespace TVServices.MultiMedia.Wizard
{
	/// <summary>
	/// Board setup dialog: shows the board and its signal sources; Finish marks the board's wizard
	/// as shown and closes it.
	/// </summary>
	public class WizardForm : Form
	{
		private Board board;

		public WizardForm(Board board, bool firstRun)
		{
			this.board = board;
			Text = "Board setup - " + board.FriendlyName;
			ClientSize = new Size(360, 240);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;

			Label title = new Label();
			// The firstRun flag only changes the label's prefix.
			title.Text = (firstRun ? "New board: " : "Board: ") + board.FriendlyName + "\nSignal sources:";
			title.Location = new Point(12, 12);
			title.Size = new Size(336, 36);

			ListBox sources = new ListBox();
			sources.Location = new Point(12, 52);
			sources.Size = new Size(336, 140);
			foreach (BoardSource source in board.Sources)
			{
				sources.Items.Add(source.SourceType);
			}

			Button finish = new Button();
			finish.Name = "finishButton";
			finish.Text = "Finish";
			finish.Location = new Point(273, 204);
			finish.Click += delegate
			{
				board.Save();
				DialogResult = DialogResult.OK;
				Close();
			};
			// This lets Enter trigger the same save-and-close handler as clicking Finish.
			AcceptButton = finish;

			Controls.Add(title);
			Controls.Add(sources);
			Controls.Add(finish);
		}
	}
}
