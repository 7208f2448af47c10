/*
 * Loads a background picture and places it on the map by its corner coordinates. The constructor
 * calls LoadFiles, which reads the picture and then a same-named .txt file of key=value lines that
 * can set the corners, the display name and the projection. The menu item is created only after
 * that, so its text is the loaded name. Paint later maps the two corners from degrees to pixels
 * using the view centre and zoom it is given, and draws the picture stretched between them while
 * Visible is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Com.Galtetia {
	public class BgImage {

	        private System.Drawing.Image image = null;
		private string filename = "";
		private string projection = "lat/lon";

		private string name = "Unnamed"; // To try and load from .txt
		/// <summary>
		/// x holds longitude and y latitude; (x1,y1) is the rectangle's starting corner and (x2,y2)
		/// the opposite one, and with these defaults they are the top-left and bottom-right of the
		/// whole world.
		/// </summary>
		private double x1 = -180;
		private double y1 = 90;
		private double x2 = 180;
		private double y2 = -90;

		private bool visible = true;
		public MenuItem menuItem;

		Log log;

		public BgImage( string _filename ) {
			filename = _filename;
			log = new Log( Log.NOTICE );
			LoadFiles();
			menuItem = new MenuItem( name );
			menuItem.Checked = true;
		}

                private static string slash = "" + Path.DirectorySeparatorChar;
	
		public string Name {
			get {
				return name;
			}
		}
 
		public bool Visible {
			get {
				return visible;
			}
			// Setting the field alone would leave the menu check mark showing the old state.
			set {
				visible = value;
				menuItem.Checked = value;
			}
		}

		private void LoadFiles() {
			try {
				image = System.Drawing.Image.FromFile( filename );
			}
			catch {
				log.Warning( "Could not load the graphic " + filename );
			}
			finally {
			}

			try {
				// The greedy pattern splits at the last dot, on every platform. "maps/city.png" gives
				// "maps/city.txt".
				Regex re = new Regex( "^(.+)\\.(.+?)$" );
				Match m = re.Match( filename );
				
				log.Debug( "Looking for image info file that goes with [" + filename + "]" );

				if( m.Success ) {
				        string infoFilename = "" + m.Groups[1] + ".txt";
					
					log.Debug( "Filename was compatible with converting to [" + infoFilename + "]" );

					// A missing file only logs a warning, so the full-world corners and the name
					// Unnamed stay.
					if ( ! File.Exists( infoFilename ) ) {
						log.Warning( "File does not exist [" + infoFilename + "]" );
					}
					else using( StreamReader infoFileReader = File.OpenText( infoFilename ) ) {

						log.Debug( "Image coords info opened successfully.  Reading [" + infoFilename + "]" );

						// Lines without '=' are skipped, and keys are matched ignoring case. Numbers
						// are read with a dot whatever the locale. A number that does not parse
						// jumps to the catch below, the file is closed on the way, and values read
						// before it are kept.
						Regex entryLineRe = new Regex( "^(.+)=(.+)$" );
						string line = infoFileReader.ReadLine();

						while( line != null ) {
							log.Debug( "Line:" + line );

							Match em = entryLineRe.Match( line );
						
							if( em.Success ) {
							        // The first group is greedy, so the split is at the last '=':
							        // "name=a=b" gives key "name=a". Keys must match exactly apart
							        // from case, so "lat1 = 5" gives key "lat1 " and is ignored. A
							        // key repeated in the file ends with its last value.
							        Group nameGroup = em.Groups[1];
							        Group valueGroup = em.Groups[2];
								string bgName = "" + nameGroup;
								string bgValue = "" + valueGroup;

								if( bgName.ToLower() == "lat1" ) {
									log.Debug( "lat1=" + bgValue );
									y1 = double.Parse( bgValue, CultureInfo.InvariantCulture );
								}

								if( bgName.ToLower() == "lon1" ) {
									log.Debug( "lon1=" + bgValue );
									x1 = double.Parse( bgValue, CultureInfo.InvariantCulture );
								}

								if( bgName.ToLower() == "lat2" ) {
									log.Debug( "lat2=" + bgValue );
									y2 = double.Parse( bgValue, CultureInfo.InvariantCulture );
								}

								if( bgName.ToLower() == "lon2" ) {
									log.Debug( "lon2=" + bgValue );
									x2 = double.Parse( bgValue, CultureInfo.InvariantCulture );
								}

								if( bgName.ToLower() == "name" ) {
									log.Debug( "name=" + bgValue );
									name = bgValue;
								}

								if( bgName.ToLower() == "projection" ) {
									projection = bgValue;
									log.Debug( "projection=" + projection );
								}
							}

							line = infoFileReader.ReadLine();
						}

						infoFileReader.Close();
					}
				}
			}
			catch {
				// Any failure while reading, such as a bad number, also replaces a name already
				// read from the file with the picture's path.
				log.Notice( "Could not load the graphic coordinate file from:" + filename + ".  Assuming full world" );
				name = filename;
			}
			finally {
			}
		}

		public void Paint( object sender, System.Drawing.Graphics g, int width, int height, double mapX, double mapY, double zoom ) {

			log.Debug( "Painting bg image visiblity[" + visible + "] :" + filename + "with width="+width+" height=" + height
				+ " x=" +mapX + " y=" +mapY + " zoom=" + zoom );
			// A picture that failed to load draws nothing.
			if( visible && image != null ) {
				// Degrees become pixels around the window centre, and y is negated because screen
				// y grows downward. With mapX=0, zoom=2 and width=800, x1=-180 gives -360+400 =
				// 40. With mapY=0 and height=600, y1=90 gives -180+300 = 120 and y2=-90 gives 480,
				// a rectangle 360 pixels high.
				int xx1 = (int)( (x1-mapX)*zoom + width/2 ) ;
				int yy1 = (int)( -(y1-mapY)*zoom + height/2 ) ;

				int xx2 = (int)( (x2-mapX)*zoom + width/2 ) ;
				int yy2 = (int)( -(y2-mapY)*zoom + height/2 ) ;

				log.Debug( "Painting bg image: xx1=" + xx1
					+ " yy1=" + yy1 + " xx2=" + xx2 + " yy2=" + yy2 );

				g.DrawImage( image, new Rectangle( xx1, yy1, xx2-xx1, yy2-yy1 ) );
			}
		}
	}
}
