/*
 * Shows a small non-modal find window as soon as it is constructed, with a text box and two
 * buttons. Find and Find Next run the two handlers passed to the constructor, which read the typed
 * text through FindText. The icon path is relative, so it is resolved against the current working
 * directory.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Com.Galtetia {
	public class FindDialog : System.Windows.Forms.Form {

	    private System.Drawing.Icon icon;
	    private TextBox findTextBox;
	    private EventHandler findEventHandler;
	    private EventHandler findNextEventHandler;

	    private string slash = "" + Path.DirectorySeparatorChar;
	    private string title = "Find...";
	    private int width = 185;
	    private int height = 80;

	      public FindDialog( EventHandler sentFindEventHandler, EventHandler sentFindNextEventHandler ) {
	      findEventHandler = sentFindEventHandler;
	      findNextEventHandler = sentFindNextEventHandler;

	      InitializeComponent();

	      this.Show();
	    }

	    public string FindText {
	      get {
		return findTextBox.Text;
	      }
	    }

	    private void InitializeComponent() {

	      icon = new System.Drawing.Icon(".." + slash + "images" + slash + "galtetia.ico"  );
	      this.Icon = icon;

	      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
	      this.ClientSize = new System.Drawing.Size(width, height);
	      this.Name = title;
	      this.Text = title;

	      this.MaximizeBox = false;
	      this.MinimizeBox = false;
	      this.StartPosition = FormStartPosition.CenterScreen;

	      System.Windows.Forms.Label l = new System.Windows.Forms.Label();
	      l.Text = "Find:";
	      l.SetBounds( 10, 10, 40, 20 );
	      this.Controls.Add( l );

	      findTextBox = new TextBox();
	      findTextBox.Text = "";
	      findTextBox.Location = new Point( 60, 10 );
	      this.Controls.Add( findTextBox );

	      Button okButton = new Button();
	      okButton.DialogResult = DialogResult.OK;
	      okButton.Text = "Find";
	      okButton.Location = new Point(10,40);
	      okButton.Click += findEventHandler;
	      this.Controls.Add( okButton );

      	      Button okButton2 = new Button();
	      okButton2.DialogResult = DialogResult.OK;
	      okButton2.Text = "Find Next";
	      okButton2.Location = new Point(100,40);
	      okButton2.Click += findNextEventHandler;
	      this.Controls.Add( okButton2 );
	    }
	  }
}
