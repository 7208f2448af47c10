/*
 * Holds a view position and zoom level as one comparable value. Equals matches only when the zoom
 * is exactly equal and Location.Equals accepts the other location, and passing a null camera
 * throws.
 */
using System;
using System.Windows.Forms;

namespace Com.Galtetia {
	class Camera {
		private Location location;
		private double zoom;

		public Camera( Location sentLocation, double sentZoom ) {
			location = sentLocation;
			zoom = sentZoom;
		}
		
		public double Zoom {
			set {
				zoom = value;
			}

			get {
				return zoom;
			}
		}

		public Location Location {
			set {
				location = value;
			}

			get {
				return location;
			}
		}

		public bool Equals( Camera sentCamera ) {
			if ( ( sentCamera.Zoom == zoom ) && ( sentCamera.Location.Equals( location ) ) ) {
				return true;
			}
			return false;

		}

	}

}
