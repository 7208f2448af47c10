/*
 * Defines the layer settings, geometry types, logger and map directory loader for drawing e00
 * coverages onto a Windows Forms Graphics surface. LayerInfo holds per-layer names, colors, pen
 * widths and visibility, all keyed by e00 file name. A Map loads every *.e00 file in its directory
 * into Layer objects the first time it is made visible, and its Paint draws only the layers that
 * LayerInfo lists as available and visible. Location, Arc and Label all turn degrees into pixels
 * the same way: the offset from the map centre is multiplied by zoom, y is negated so north is up,
 * and half the surface size is added. Log writes timestamped console lines filtered by a
 * syslog-style level.
 */
using System;
using System.IO; 
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using Com.Galtetia;

namespace Com.Galtetia {
  // layer properties for menus, info, and showing/hiding
  class LayerInfo {
    /// <summary>
    /// Keys are e00 file names such as "aepoint.e00". ToggleLayer searches the values of this table
    /// to get from a menu long name back to its key.
    /// </summary>
    public Hashtable layerHash;  // map e00 names to English names
    public Hashtable colorHash;  // map e00 names to layer colors
    public Hashtable penWidthHash;  // map e00 names to pen widths
    /// <summary>
    /// Maps an e00 name to a boxed bool. Entries are added lazily by LayerIsVisible or ToggleLayer,
    /// so this table can hold fewer keys than layerHash.
    /// </summary>
    public Hashtable layerVisibility;
    public ArrayList availableLayers; // list of all possible layers according to configuration file
    /// <summary>
    /// These MenuItems get their check marks from MakeAllLayersVisible and are disposed by
    /// ClearAvailableLayers.
    /// </summary>
    public ArrayList menuItems;

    /// <summary>
    /// Fills the name, color and pen width tables with fixed defaults. Visibility starts empty and
    /// each layer counts as visible until it is toggled.
    /// </summary>
    public LayerInfo() {
      layerHash = new Hashtable();
      layerVisibility = new Hashtable();
      colorHash = new Hashtable();
      penWidthHash = new Hashtable();
      menuItems = new ArrayList();
      availableLayers = new ArrayList();	

      MakeHashes();
    }

    /// <summary>
    /// Writes one "layer-&lt;e00 name&gt;" block per layerHash key. A layer with no visibility
    /// entry yet concatenates a null value, which gives "visible:;".
    /// </summary>
    public string GetConfig() {
      string config = "";

      // Hashtable enumeration order is unspecified, so the blocks need not appear in the order
      // MakeHashes added them.
      foreach( string e00Name in layerHash.Keys ) {
	config += "layer-" + e00Name + "\r\n";
	config += "{\r\n";
	config += "  longName:" + (string)layerHash[e00Name] + ";\r\n";
	config += "  visible:" + layerVisibility[e00Name] + ";\r\n";
	config += "  color:" + colorHash[e00Name].ToString() + ";\r\n";
	config += "  penWidth:" + penWidthHash[e00Name].ToString() + ";\r\n";
	config += "}\r\n";
	config += "\r\n";
      }

      return config;
    }

    // layers are hidden or shown using the e00Name as the key
    public void ToggleLayer( string layerLongName ) {
      // given the long name, find the e00Name
      string tempName = "";
      // The loop does not stop at the first match, so if two e00 names share a long name, the last
      // one enumerated wins.
      foreach( string e00Name in layerHash.Keys ) {
	if( (string)layerHash[e00Name] == layerLongName ) {
	  tempName = e00Name;
	}
      }

      // the long layer name is "reverse-keyed" to the e00Name
      if( layerVisibility.ContainsKey(tempName) ) {
	layerVisibility[tempName] = !(bool) layerVisibility[tempName];
      } else {
	// A layer with no entry has been treated as visible by LayerIsVisible, so its first toggle
	// records false, which hides it.
	layerVisibility.Add(tempName, false);
      }
    }

    // remove all menu items before loading a new map
    public void ClearAvailableLayers() {
      // Disposes the existing items, then replaces both lists with new empty ones instead of
      // clearing them.
      foreach( MenuItem lmi in menuItems ) {
	lmi.Dispose();
      }
      menuItems = new ArrayList();
      availableLayers = new ArrayList();	
    }

    /// <summary>
    /// Has a side effect: an unseen name is stored as true, so every layer that Map.Paint asks
    /// about ends up in layerVisibility.
    /// </summary>
    public bool LayerIsVisible( string name ) {
      if( !layerVisibility.ContainsKey(name) ) {
	layerVisibility.Add(name, true);
      }
      return (bool)layerVisibility[name];
    }

    /// <summary>
    /// Only names already present in layerVisibility change. A layer first queried after a call
    /// with false still gets true from LayerIsVisible.
    /// </summary>
    public void MakeAllLayersVisible( bool value ) {
      foreach( MenuItem lmi in menuItems ) {
	lmi.Checked = value;
      }

      // first clone the set of keys, then set each value in layerVisibility
      // to true or false.  cannot iterate through the collection while 
      // changing the values inside it, so the clone is made.
      Hashtable clone = (Hashtable)layerVisibility.Clone();
      foreach( string s in clone.Keys ) {
	layerVisibility[s] = value;
      }
    }

    // the hash names are the names of the e00 files.  this is the only name
    // that the coverages have.  the long names, like "Coastlines" are only used
    // in the menu items and descriptions.

    public void MakeHashes() {
      // name of region/coverage file, Long English name, Color, Pen width
      layerHash.Add("aepoint.e00", "Airports");
      // The first FromArgb argument is alpha, so 255 means opaque, followed by red, green and
      // blue. Each layer adds the same key to all three tables, and Hashtable.Add throws on a
      // duplicate key, so running MakeHashes a second time throws.
      colorHash.Add("aepoint.e00", Color.FromArgb(255, 255,0,0));
      // Map.Paint unboxes this value as an int and hands it to Layer.Paint, and Arc.Paint scales
      // it further by zoom.
      penWidthHash.Add("aepoint.e00", 4);

layerHash.Add("clline.e00", "Cultural Landmarks (lines)");
      colorHash.Add("clline.e00", Color.FromArgb(255, 192,128,0));
      penWidthHash.Add("clline.e00", 1);

layerHash.Add("clpoint.e00", "Cultural Landmarks (points)");
      colorHash.Add("clpoint.e00", Color.FromArgb(255, 192,128,0));
      penWidthHash.Add("clpoint.e00", 1);

layerHash.Add("dnnet.e00", "Drainage (network)");
      colorHash.Add("dnnet.e00", Color.FromArgb(255, 128,128,255));
      penWidthHash.Add("dnnet.e00", 1);

layerHash.Add("dnpoint.e00", "Drainage (points)");
      colorHash.Add("dnpoint.e00", Color.FromArgb(255, 128,128,255));
      penWidthHash.Add("dnpoint.e00", 1);

layerHash.Add("dspoint.e00", "Drainage Supplemental (points)");
      colorHash.Add("dspoint.e00", Color.FromArgb(255, 128,128,255));
      penWidthHash.Add("dspoint.e00", 1);

layerHash.Add("hsline.e00", "Hypsography Supplemental (lines)");
      colorHash.Add("hsline.e00", Color.FromArgb(255, 64,192,64));
      penWidthHash.Add("hsline.e00", 1);

layerHash.Add("hspoint.e00", "Hypsography Supplemental (points)");
      colorHash.Add("hspoint.e00", Color.FromArgb(255, 64,192,64));
      penWidthHash.Add("hspoint.e00", 1);

layerHash.Add("hynet.e00", "Hypsography (network)");
      colorHash.Add("hynet.e00", Color.FromArgb(255, 64,128,64));
      penWidthHash.Add("hynet.e00", 1);

layerHash.Add("hypoint.e00", "Hypsography (points)");
      colorHash.Add("hypoint.e00", Color.FromArgb(255, 64,128,64));
      penWidthHash.Add("hypoint.e00", 1);

layerHash.Add("lcpoint.e00", "Land Cover (points)");
      colorHash.Add("lcpoint.e00", Color.FromArgb(255, 64,255,64));
      penWidthHash.Add("lcpoint.e00", 1);

layerHash.Add("lcpoly.e00", "Land Cover (polygons)");
      colorHash.Add("lcpoly.e00", Color.FromArgb(255, 64,255,64));
      penWidthHash.Add("lcpoly.e00", 1);

layerHash.Add("ofline.e00", "Ocean Feature (lines)");
      colorHash.Add("ofline.e00", Color.FromArgb(255, 64,64,255));
      penWidthHash.Add("ofline.e00", 1);

layerHash.Add("ofpoint.e00", "Ocean Feature (points)");
      colorHash.Add("ofpoint.e00", Color.FromArgb(255, 255,255,255));
      penWidthHash.Add("ofpoint.e00", 1);

layerHash.Add("phline.e00", "Physiography (lines)");
      colorHash.Add("phline.e00", Color.FromArgb(255, 0,255,0));
      penWidthHash.Add("phline.e00", 1);

layerHash.Add("ponet.e00", "Political Ocean (network)");
      colorHash.Add("ponet.e00", Color.FromArgb(255, 128,128,255));
      penWidthHash.Add("ponet.e00", 2);

layerHash.Add("popoint.e00", "Political Ocean (points)");
      colorHash.Add("popoint.e00", Color.FromArgb(255, 128,128,255));
      penWidthHash.Add("popoint.e00", 1);

layerHash.Add("pppoint.e00", "Populated Places (points)");
      colorHash.Add("pppoint.e00", Color.FromArgb(255, 255,255,0));
      penWidthHash.Add("pppoint.e00", 2);

layerHash.Add("pppoly.e00", "Populated Places (polygons)");
      colorHash.Add("pppoly.e00", Color.FromArgb(255, 255,255,0));
      penWidthHash.Add("pppoly.e00", 2);

layerHash.Add("rdline.e00", "Roads (lines)");
      colorHash.Add("rdline.e00", Color.FromArgb(255, 192,0,0));
      penWidthHash.Add("rdline.e00", 1);

layerHash.Add("rrline.e00", "Railroads (lines)");
      colorHash.Add("rrline.e00", Color.FromArgb(255, 0,0,0));
      penWidthHash.Add("rrline.e00", 1);

layerHash.Add("tsline.e00", "Transportation Structures (lines)");
      colorHash.Add("tsline.e00", Color.FromArgb(255, 0,128,0));
      penWidthHash.Add("tsline.e00", 1);

layerHash.Add("utline.e00", "Utilities (lines)");
      colorHash.Add("utline.e00", Color.FromArgb(255, 128,128,128));
      penWidthHash.Add("utline.e00", 1);

layerHash.Add("vgpoly.e00", "Vegetation (polygons)");
      colorHash.Add("vgpoly.e00", Color.FromArgb(255, 0,255,0));
      penWidthHash.Add("vgpoly.e00", 1);
    } // end MakeHashes


  }

  /// <summary>
  /// A point in degrees, with x in -180..180 and y in -90..90 as IsValid checks, plus an optional
  /// label, a color and a size.
  /// </summary>
  public class Location {
    public double x;
    public double y;
    public Color color;
    public string name = "";
    /// <summary>
    /// Used as the dot radius in pixels when the shorter Paint overloads truncate it to int.
    /// </summary>
    public double value = 2;
    private static int fontSize = 10;
    /// <summary>
    /// Zoom thresholds for Paint. Above fogZoom it draws a filled dot and label, strictly between
    /// noDrawZoom and fogZoom a single point, and otherwise nothing. A zoom of exactly 200
    /// therefore draws nothing unless fullDetail is set.
    /// </summary>
    public int fogZoom = 200;
    public int noDrawZoom = 50;
    /// <summary>
    /// Each instance creates its own Font from the shared static size.
    /// </summary>
    private Font font = new Font("Verdana", fontSize);
  
    /// <summary>
    /// Copies position, value, name and color only. fogZoom and noDrawZoom keep their defaults.
    /// </summary>
    public Location(Location l) {
      x = l.x;
      y = l.y;
      value = l.value;
      name = l.name;
      color = l.color;
    }

    public Location(double xx, double yy) {
      x = xx;
      y = yy;
    }

    public Location(double xx, double yy, string s) {
      x = xx;
      y = yy;
      name = s;
    }

    public Location(double xx, double yy, string s, Color c) {
      x = xx;
      y = yy;
      name = s;
      color = c;
    }

    public Location(double xx, double yy, string s, Color c, double v) {
      x = xx;
      y = yy;
      name = s;
      color = c;
      value = v;
    }

    public bool IsValid {
	    get {
	      // The bounds are inclusive, so (180, -90) is valid but (180.5, 0) is not.
	      if( x>=-180.0 && x<=180.0 && y<=90.0 && y>=-90.0 ) {
		return true;
	      } else {
		return false;
	      }
	    }
    }

    /// <summary>
    /// Compares the coordinates with exact double equality. This is an overload, not an override of
    /// Object.Equals, so code that calls Equals(object) does not reach it.
    /// </summary>
    public bool Equals(Location location) {
      if( x==location.x && y==location.y ) {
	return true;
      } else {
	return false;
      }
    }

    public double DistanceFrom(Location location) {
      // A plain Euclidean distance in degrees, for example (0,0) to (3,4) gives 5.
      return System.Math.Sqrt(System.Math.Pow(x-location.x, 2) + System.Math.Pow(y-location.y, 2));
    }

    public void Paint(Object sender, Graphics g, int width, int height, double mapX, double mapY, double zoom, bool fullDetail) {
      // The overloads chain downward, filling in this.color and then (int)value as the point size.
      this.Paint(sender, g, width, height, mapX, mapY, zoom, fullDetail, this.color);
    }

    public void Paint(Object sender, Graphics g, int width, int height, double mapX, double mapY, double zoom, bool fullDetail, Color thisColor) {
      this.Paint(sender, g, width, height, mapX, mapY, zoom, fullDetail, thisColor, (int)value);
    }

    public void Paint(Object sender, Graphics g, int width, int height, double mapX, double mapY, double zoom, bool fullDetail, Color thisColor, int pointSize) {
      if( fullDetail || zoom>fogZoom ) {
	SolidBrush brush = new SolidBrush(thisColor);
	// Worked example: with x=10, mapX=8, zoom=100 and width=800, the pixel x is 2*100+400=600.
	// With y=5, mapY=6 and height=600, (5-6)*100=-100 is negated to 100, giving a pixel y of
	// 100+300=400.
	int x = (int)(((this.x-mapX)*zoom) + width/2);
	int y = (int)((((this.y-mapY)*zoom) * -1) + height/2);
	if( x>=0 && x<=width && y>=0 && y<=height ) {
	  // The square has side 2*pointSize+1 and is centred on the pixel, so a pointSize of 2 fills a
	  // 5x5 box starting at (x-2, y-2).
	  g.FillEllipse(brush, new Rectangle(x-pointSize, y-pointSize, pointSize*2+1, pointSize*2+1));
	}
	// The label is not bounded by the inside test above, and an empty name suppresses it.
	if( name != "" ) {
	  g.DrawString(name, font, brush, x+pointSize, y+pointSize);
	}
	brush.Dispose();
      } else if( zoom<fogZoom && zoom>noDrawZoom ) {
	Pen pen = new Pen(thisColor);
	int x = (int)(((this.x-mapX)*zoom) + width/2);
	int y = (int)((((this.y-mapY)*zoom) * -1) + height/2);
	if( x>=0 && x<=width && y>=0 && y<=height ) {
	  // A zero-length line from the point to itself takes the place of the dot and label in this
	  // middle zoom range.
	  g.DrawLine(pen, x, y, x, y);
	}
	pen.Dispose();
      }
    }
  }

  /// <summary>
  /// A polyline of Locations that keeps its bounding box and squared extents up to date as points
  /// are added.
  /// </summary>
  class Arc : ArrayList {
    public int coverageNum;
    public int coverageId;
    public int fromNode;
    public int toNode;
    public int leftPolygon;
    public int rightPolygon;
    public int numberOfCoordinates;
    public double arcHeightSquared;
    public double arcWidthSquared;
    /// <summary>
    /// The ±9999 starting values lie outside any degree coordinate, so the first Add sets both the
    /// minimum and the maximum.
    /// </summary>
    public double maxX = -9999;
    public double maxY = -9999;
    public double minX = 9999;
    public double minY = 9999;
  
    public Arc() {

    }

    /// <summary>
    /// This overload of ArrayList.Add is picked only through an Arc-typed reference with a Location
    /// argument. Adding through an ArrayList reference calls the base Add and leaves the bounds
    /// unchanged.
    /// </summary>
    public void Add(Location location) {
      base.Add(location);
      if( location.x<minX ) {
	minX = location.x;
      }
      if( location.x>maxX ) {
	maxX = location.x;
      }
      if( location.y<minY ) {
	minY = location.y-0;
      }
      if( location.y>maxY ) {
	maxY = location.y-0;
      }
      // Recomputed on every add. For example, points (1,1) and (4,5) give a squared width of 9 and
      // a squared height of 16.
      this.arcWidthSquared = (maxX-minX)*(maxX-minX);
      this.arcHeightSquared = (maxY-minY)*(maxY-minY);
    }
  
    public void Paint(Object sender, Graphics g, int width, int height, double mapX, double mapY, double zoom, bool fullDetail, Color color, int penWidth) {
      Pen pen = new Pen(color);
      
      // Integer division makes the multiplier step up once per 6400 of zoom. At zoom 12800 it is
      // 1+2=3, so a width of 1 becomes 3.
      penWidth *= 1+(int)(zoom/6400);
      pen.Width = penWidth;

      bool firstTime = true;
      bool lastInside = false;

      int oldX = 0;
      int oldY = 0;

      int halfWidth = width/2;
      int halfHeight = height/2;

      // This compares the squared on-screen diagonal of the bounding box against 100, i.e. a
      // 10-pixel diagonal. A 0.05 by 0.05 degree box gives 10000*0.005=50 at zoom 100 and is
      // skipped, but gives 200 at zoom 200 and is drawn.
      if( fullDetail || (zoom*zoom)*(arcWidthSquared+arcHeightSquared)>100 ) {
	foreach( Location coordinate in this ) {
	  
	  int x = (int)((coordinate.x-mapX)*zoom+halfWidth);
	  int y = (int)(-(coordinate.y-mapY)*zoom+halfHeight);
	  
	  bool thisIsOldPoint;
	  // Consecutive points that round to the same pixel add no segment.
	  if( x==oldX && y==oldY ) {
	    thisIsOldPoint = true;
	  } else {
	    thisIsOldPoint = false;
	  } 
	  bool isInside = ( x>=0 && x<=width && y>=0 && y<=height );
	  // A segment is drawn when either endpoint is on the surface. A segment that crosses the view
	  // with both ends outside is skipped.
	  if( isInside || lastInside ) {
	    // firstTime keeps a line from being drawn from the starting (0,0) to the first point.
	    if( !thisIsOldPoint && !firstTime ) {
	      g.DrawLine(pen, oldX, oldY, x, y);
	    }
	  }
	  lastInside = isInside;
	  oldX = x;
	  oldY = y;
	  firstTime = false;
	}
      }
      pen.Dispose();
    }
  }

  /// <summary>
  /// Writes messages to the console when their level number is at or below the current threshold,
  /// where lower numbers are more severe.
  /// </summary>
  class Log {
    // log.level is set using the Level property or the constructor
    private int level = WARNING;
    
    public Log() {
    
    }

    public Log(int i) {
      this.Level = i;
    }
    
    /// <summary>
    /// Indexed by level number, so entry 3 labels ERROR messages.
    /// </summary>
    private string[] levelString = new String[] {
      "EMERG  ",  // [0] syslog LOG_EMERG 	system is unusable
      "ALERT  ",  // [1] syslog LOG_ALERT 	action must be taken immediately
      "CRIT   ",  // [2] syslog LOG_CRIT   	critical conditions
      "ERROR  ",  // [3] syslog LOG_ERR   	error conditions
      "WARNING",  // [4] syslog LOG_WARNING   	warning conditions
      "NOTICE",   // [5] syslog LOG_NOTICE	normal, but signification condition
      "INFO   ",  // [6] syslog LOG_INFO	informational
      "DEBUG  "   // [7] syslog LOG_DEBUG	debug-level messages
    };

    /// <summary>
    /// Slot i holds the latest message passed to Display while the threshold was at or below i. The
    /// timestamps in lastTimeAbove follow the same rule.
    /// </summary>
    private string[] lastMessageAbove = {
      "", "", "", "", "", "", "", ""
    };

    private string[] lastTimeAbove = {
      "", "", "", "", "", "", "", ""
    };

    /// <summary>
    /// These are public static fields that are not readonly, ranging from 0 (most severe) to 7.
    /// </summary>
    public static int DEBUG   = 7;
    public static int INFO    = 6;
    public static int NOTICE  = 5;
    public static int WARNING = 4;
    public static int ERROR   = 3;
    public static int CRIT    = 2;
    public static int ALERT   = 1;
    public static int EMERG   = 0;

    // level property gets or sets the log level
    public int Level {
      set {
        level = value;
      }
      get {
        return level;
      }
    }

    public void Debug(string message) {
      Display(message, DEBUG);
    }

    public void Info(string message) {
      Display(message, INFO);
    }

    public void Notice(string message) {
      Display(message, NOTICE);
    }

    public void Warning(string message) {
      Display(message, WARNING);
    }  

    public void Error(string message) {
      Display(message, ERROR);
    }

    public void Crit(string message) {
      Display(message, CRIT);
    }

    public void Alert(string message) {
      Display(message, ALERT);
    }

    public void Emerg(string message) {
      Display(message, EMERG);
    }

    /// <summary>
    /// With the threshold at NOTICE (5), a Warning (4) is printed and an Info (6) is not. The
    /// output format is "&lt;time&gt; &lt;LEVEL&gt; : message".
    /// </summary>
    private void Display(string message, int thisLevel) {
      string tempTime = GetTime();
      if( thisLevel <= level ) {
        Console.WriteLine(tempTime + " " + levelString[thisLevel] + " : " + message);
      }
      // Every message is stored in the slots from the current threshold up to DEBUG, whether it
      // was printed or not. A negative Level starts the loop at index -1, which throws.
      for( int i=level; i<=DEBUG; i++ ) {
        lastMessageAbove[i] = message;
        lastTimeAbove[i] = tempTime;
      }
    }

    /// <summary>
    /// Builds the local time as year/month/day hour:minute:second, zero-padding each field after
    /// the year to two digits, so 9 becomes "09".
    /// </summary>
    private string GetTime() {
      string timeStamp = "";
    
      DateTime rightNow = DateTime.Now;
      int year = rightNow.Year; // use .Now instead of .UtcNow for local time

      int month = rightNow.Month;
      int day = rightNow.Day;
      int hour = rightNow.Hour; 
      int minu = rightNow.Minute; 
      int seco = rightNow.Second;
  
      timeStamp = year.ToString();
      timeStamp += "/" + (month >= 10 ? month.ToString() : "0" + month.ToString());
      timeStamp += "/" + (day   >= 10 ? day.ToString()   : "0" + day.ToString());
      timeStamp += " " + (hour  >= 10 ? hour.ToString()  : "0" + hour.ToString());
      timeStamp += ":" + (minu  >= 10 ? minu.ToString()  : "0" + minu.ToString());
      timeStamp += ":" + (seco  >= 10 ? seco.ToString()  : "0" + seco.ToString());

      return timeStamp;
    }
  }

  /// <summary>
  /// An annotation whose text is sized to fit along its text line vertices, with an optional arrow
  /// polyline drawn in white.
  /// </summary>
  class Label {
    public string text;
    public ArrayList textLineVertices;
    public ArrayList arrowVertices;

    public int numTextLineVertices;
    public int numArrowVertices;
    public int userId;
    public int level;
    /// <summary>
    /// Indexed by textJustification, so toString needs a value from 0 to 8.
    /// </summary>
    public static string[] textJustifyString = {
      "BottomLeft",  
      "BottomMiddle", 
      "BottomRight",  
      "MiddleLeft",   
      "MiddleMiddle", 
      "MiddleRight",
      "TopLeft",   
      "TopMiddle",  
      "TopRight"
    };
    public int font;
    public int chars;
    public int textJustification;
    public double textLineLength;
    /// <summary>
    /// Holds the previous text line vertex so that AddTextLineVertex can measure the new segment.
    /// </summary>
    Location lastLocation; // don't have an index, so the locations are handled by a private location

    public Label() {
      textLineVertices = new ArrayList();
      arrowVertices = new ArrayList();
    }

    /// <summary>
    /// Lowercase, so it does not override Object.ToString. A textJustification outside 0..8 makes
    /// the lookup throw.
    /// </summary>
    public string toString() {
      return "Text=["+text+"] UserID=["+userId+"] Level=["+level+
        "] NumTextLineVertices=["+numTextLineVertices+"] "+
        "numArrowVertices=["+numArrowVertices+"] Font=["+font+"] "+
        "Chars=["+chars+"] "+
        "textJustification="+textJustifyString[textJustification];
    }

    public void AddTextLineVertex(Location location) {
      if( textLineVertices.Count>0 ) {
        // Keeps a running sum of segment lengths in degrees. For vertices (0,0), (3,4) and (3,10),
        // this gives 5+6=11.
        textLineLength += Math.Sqrt(Math.Pow(location.x-lastLocation.x, 2)+Math.Pow(location.y-lastLocation.y, 2));
      }
      lastLocation = location;
      textLineVertices.Add(location);
    }

    /// <summary>
    /// Needs at least one text line vertex and a non-null text, because it reads
    /// textLineVertices[0] and text.Length.
    /// </summary>
    public void Paint(Object sender, Graphics g, int width, int height, double mapX, double mapY, double zoom, bool fullDetail, Color color) {
      // semiBlackBrush is made with alpha, red, green and blue all at 255, so the text is drawn
      // opaque white.
      SolidBrush semiBlackBrush = new SolidBrush(Color.FromArgb(255,255,255,255));

      int x = (int)((((Location)textLineVertices[0]).x-mapX)*zoom + (width/2));
      int y = (int)((((Location)textLineVertices[0]).y-mapY)*zoom*-1 + (height/2));
      // Sizes the font so each character gets an equal share of the line's on-screen length. A
      // 2-degree line at zoom 100 with 10 characters gives a size of 20.
      int fontSize = (int) ( (textLineLength * zoom) / text.Length );

      // A size that truncates to 0 skips drawing the text but still draws the arrow.
      if( fontSize > 0 && fontSize < float.MaxValue ) {
        // Shifts the text vertically by justification. With fontSize 20, BottomLeft (0) gives
        // 7/4*20=35 pixels up, and TopRight (8) gives -5, which moves it 5 pixels down.
        int offset = (int)((7.0-textJustification)/4.0*fontSize);
        using( Font labelFont = new Font("Verdana", fontSize) )
        using( StringFormat format = new StringFormat(0) )
          g.DrawString(text, labelFont, semiBlackBrush, x, y-offset, format );
      }
      
      bool firstTime = true;
      bool lastInside = false;

      int halfWidth = width/2;
      int halfHeight = height/2;

      int oldX = 0;
      int oldY = 0;
      Pen pen = new Pen(Color.Red);

      firstTime = true;
      lastInside = false;

      pen.Dispose();
      pen = new Pen(Color.White);
      // Draws the arrow the same way Arc.Paint draws, but without the zoom size test or the
      // repeated-pixel test.
      foreach( Location coordinate in arrowVertices ) {
        int x2 = (int)((coordinate.x-mapX)*zoom+halfWidth);
        int y2 = (int)(-(coordinate.y-mapY)*zoom+halfHeight);

        bool isInside = ( x2>=0 && x2<=width && y2>=0 && y2<=height ); 
        if( isInside || lastInside ) {
          if( !firstTime ) {
            g.DrawLine(pen, oldX, oldY, x2, y2);
          }
        }
        lastInside = isInside;
        oldX = x2;
        oldY = y2;
        firstTime = false;
      }
      pen.Dispose();
      semiBlackBrush.Dispose();
    }
  }

  /// <summary>
  /// One directory of e00 coverages, with its own menu item, loaded lazily into Layer objects.
  /// </summary>
  class Map {
    // member variables
    private Log log = new Log(Log.NOTICE);

    private ArrayList layerList;
    private bool visible;

    // member properties
    public bool Visible {
      get {
	return visible;
      }
      // Keeps the menu check mark in step with the flag. The first true value loads the layers,
      // and a later false value keeps them in memory. Because visible is set before GetLayers
      // runs, a load that throws leaves loaded false, so the next true value tries again.
      set {
	visible = value;
	menuItem.Checked = value;
	if( visible && !loaded ) {
	  // load the map
	  log.Debug("Map "+name+" is visible, but not yet loaded.");
	  GetLayers();
	}
      }
    }

    private string path = "";
    private string name = "";
    public string Name {
      get {
	return name;
      }
      set {
	name = value;
      }
    }
    public ArrayList LayerList {
      get {
	return layerList;
      }
    }
    
    private bool loaded = false;

    private string baseDir;
    private LayerInfo layerInfo;
    public MenuItem menuItem;
    private LocationIndex locationIndex;

    public LayerInfo LayerInfo {
	    get {
	      return layerInfo;
	    }
    }

    /// <summary>
    /// Does not load anything. The path is a plain concatenation, so baseDir needs a trailing
    /// separator: "data/" with "asia" gives "data/asia".
    /// </summary>
    public Map(string dataBasedir, string fPath, LayerInfo sentLayerInfo, LocationIndex sentLocationIndex)
    {
      baseDir = dataBasedir;
      name = fPath;
      menuItem = new MenuItem(name);
      menuItem.Checked = visible;
      path = baseDir+name;
      layerInfo = sentLayerInfo;
      locationIndex = sentLocationIndex;
    }

    public string GetConfig() {
      string config = "";

      config += "map-" + name + "\r\n";
      config += "{\r\n";
      // A bool concatenates as "True" or "False".
      config += "  visible:" + visible + ";\r\n";
      config += "}\r\n";
      config += "\r\n";

      return config;
    }

    /// <summary>
    /// Replaces layerList with one Layer per *.e00 file in path. Files that have no colorHash entry
    /// fall back to black.
    /// </summary>
    private void GetLayers() {
      log.Notice("Loading vectors ["+name+"] from ["+path+"]");
      layerList = new ArrayList();
      DirectoryInfo root = new DirectoryInfo(path);
      FileInfo[] theseFiles = root.GetFiles("*.e00");
      foreach( FileInfo thisFile in theseFiles ) {
	log.Debug("Loading layer "+thisFile.Name);
	Color defaultColor;
	if( layerInfo.colorHash.ContainsKey(thisFile.Name) ) {
	  defaultColor = (Color)layerInfo.colorHash[thisFile.Name];
	} else {
	  defaultColor = Color.Black;
	}
	layerList.Add(new Layer(path, thisFile.Name, defaultColor, locationIndex));
      }
      loaded = true;
      log.Debug("Layers loaded.");
    }

    /// <summary>
    /// Paint only walks layerList while visible is true, and the Visible setter loads the layers
    /// before that can happen. Any layer that passes both checks needs a penWidthHash entry,
    /// because unboxing a missing entry throws.
    /// </summary>
    public void Paint(Object sender, Graphics g, int width, int height, double x, double y, double zoom, bool fullDetail) {
      if( visible ) {
	foreach( Layer layer in layerList ) {
	  if( layerInfo.availableLayers.Contains(layer.Name) && layerInfo.LayerIsVisible(layer.Name) ) {
	    layer.Paint(sender, g, width, height, x, y, zoom, fullDetail, (int)layerInfo.penWidthHash[layer.Name]);
	  }
	}
      }
    }
  }

}
