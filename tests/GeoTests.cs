/*
 * Checks Geo.GetLatLng against fixed answers. A known address gives a tuple of decimal latitude
 * and longitude. An address that is blank throughout gives null, and a place the service cannot
 * find gives a tuple whose two values are both null.
 */
using SELRIVEX.Utilities;
using System;
using Xunit;

namespace SELRIVEX.Tests
{
	// Needs the geocoder stand-in (stubs/geocoder) that start-services.sh starts.
	public class GeoTests
	{
		[Fact]
		public void AddressesGiveTheirCoordinates()
		{
			Assert.Equal(Tuple.Create<decimal?, decimal?>(34.0901m, -118.4065m), Geo.GetLatLng("9336 Civic Center Dr", "Beverly Hills", "CA", "90210"));
			Assert.Equal(Tuple.Create<decimal?, decimal?>(30.3264m, -97.7713m), Geo.GetLatLng("", "Austin", "TX", ""));
			// A street containing # and & must yield the same coordinates as the plain address in
			// the first assertion.
			Assert.Equal(Tuple.Create<decimal?, decimal?>(34.0901m, -118.4065m), Geo.GetLatLng("Suite #5 & Co", "Beverly Hills", "CA", "90210"));
		}

		[Fact]
		public void BlankOrUnknownAddressesGiveNoCoordinates()
		{
			Assert.Null(Geo.GetLatLng(" ", "", null, ""));
			Assert.Equal(Tuple.Create<decimal?, decimal?>(null, null), Geo.GetLatLng("", "Nowhere", "ZZ", ""));
		}
	}
}
