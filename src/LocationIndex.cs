/*
 * Stores named locations and finds them by part of a name. Add appends '+' until the name is free,
 * so adding Paris twice stores Paris and Paris+. Location returns a new Location built from the
 * offset-th match, counted from 0 and case-insensitive in unsorted Hashtable order, or null when
 * there are fewer matches.
 */
using System;
using System.Collections;

namespace Com.Galtetia {
	public class LocationIndex : Hashtable {

		Log log;

		public LocationIndex() {
			log = new Log( Log.NOTICE );
		}

		public void Add( string name, Location location ) {
			while ( this.ContainsKey( name ) ) {
				name += "+";
			}
			base.Add( name, location );
		}

		public Location Location( string searchString, int offset ) {
			int count = 0;

			foreach( string name in Keys ) {
				if( name.ToLower().IndexOf( searchString.ToLower() ) >= 0) {
					if ( count == offset ) {
						log.Notice( "[" + searchString + "] in [" + name + "]" );
						return new Location( (Location) this[ name ] );
					}
					else {
						count ++;
					}
				}
			}
			return null;
		}
	}
}
