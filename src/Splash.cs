/*
 * Shows a borderless splash window centred on screen. It draws the given picture stretched to the
 * window size, with a status line in a band near the bottom. Setting Status appends "..." (Loading
 * gives Loading...), then repaints at once and pumps pending window messages, so the text updates
 * while long start-up work runs on the same thread.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Com.Galtetia {
	public class Splash : System.Windows.Forms.Form {
	  private System.Drawing.Icon icon;
	  private int width = 0;
	  private int height = 0;

	  private System.Drawing.Image image = null;
	  private Log log;

	  private string title = "Galtetia Application";
	  private string slash = "" + Path.DirectorySeparatorChar;
	  private string imageFileName = "";
	  private string status = "Loading...";

	  public Splash( string sentTitle, string sentImageFileName, int sentWidth, int sentHeight ) {
	    log = new Log( Log.NOTICE );

	    title = "Galtetia " + sentTitle;
	    imageFileName = sentImageFileName;
	    width = sentWidth;
	    height = sentHeight;

	    LoadImage();
	    InitializeComponent();
	  }

	  public string Status {
	    set {
	      status = value + "...";
	      Invalidate();
	      Update();
	      System.Windows.Forms.Application.DoEvents();
	      }
	  }

	  public void LoadImage() {
	    log.Debug( "Loading splashscreen image [" + imageFileName + "]" );
	    try {
	      image = System.Drawing.Image.FromFile( imageFileName );
	      log.Debug( "Splashscreen image loaded" );
	    }
	    catch {
	      log.Warning( "Failed to load splashscreen image" );
	    }
	    finally {
	    }
	  }

	  private void InitializeComponent() {

	    icon = new System.Drawing.Icon( ".." + slash + "images" + slash + "galtetia.ico"  );
	    this.Icon = icon;

	    this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);

	    this.ClientSize = new System.Drawing.Size(width, height);
	    this.Name = title + " splash screen";
	    this.Text = title + " splash screen";

	    this.Paint += new PaintEventHandler( HandlePaint );

	    this.MaximizeBox = false;
	    this.MinimizeBox = false;
	    this.FormBorderStyle = FormBorderStyle.None;
	    this.StartPosition = FormStartPosition.CenterScreen;
	  }

	  private void HandlePaint(object sender, PaintEventArgs e) 
	  {  
	    Graphics g = e.Graphics;
	    g.SmoothingMode = SmoothingMode.AntiAlias;

	    // A picture that failed to load leaves the band and the status on a blank window.
	    if( image != null ) g.DrawImage( image, new Rectangle( 0, 0, width, height ) );

	    Font f = new Font( "Verdana", 10 );
	    StringFormat stringFormat = new StringFormat();
	    stringFormat.Alignment = StringAlignment.Center;

	    // The band is partly transparent grey, 20 pixels high, inset 10 pixels from each side and
	    // ending 11 above the bottom: at 400 by 300 it spans x 10 to 390 and y 269 to 289.
	    using( SolidBrush band = new SolidBrush( Color.FromArgb( 0xC0, 0x80, 0x80, 0x80 ) ) )
	      g.FillRectangle( band, 10, height-31, width-20, 20 );

	    // The status is drawn twice, black and then white one pixel right and up of it, so the
	    // black copy shows as a shadow.
	    Brush brush = new SolidBrush(Color.Black);
	    g.DrawString( status, f, brush, new RectangleF(10, height -30, width-20, 20), stringFormat);

	    brush.Dispose();
	    brush = new SolidBrush(Color.White);
	    g.DrawString( status, f, brush, new RectangleF(11, height -31, width-21, 20), stringFormat);
	    brush.Dispose();
	    f.Dispose();
	    stringFormat.Dispose();

	    g.Dispose();
	}      

	  // The picture and the icon are let go with the window.
	  protected override void Dispose( bool disposing ) {
	    base.Dispose( disposing );
	    if( disposing ) {
	      if( image != null ) image.Dispose();
	      icon.Dispose();
	    }
	  }
    }
}
