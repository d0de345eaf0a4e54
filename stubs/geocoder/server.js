// Stand-in for Google's Geocoding API, which can't be reached here: answers
// GET /json?address=street,city,state zip&key=... in the shape Geo.GetLatLng reads, looking the
// zip (else city and state) up in the zipcodes package. Listens on 127.0.0.1, port PORT or 8089.
const http = require('http');
const zipcodes = require('zipcodes');

function geocode(address) {
	const parts = address.split(',').map((p) => p.trim());
	const last = parts.pop() || '';
	const city = parts.pop() || '';
	const zip = (last.match(/\b(\d{5})(-\d{4})?$/) || [])[1];
	const state = last.replace(/\b\d{5}(-\d{4})?$/, '').trim();
	if (zip) return zipcodes.lookup(zip);
	if (city && state) return zipcodes.lookupByName(city, state)[0];
	return undefined;
}

http.createServer((req, res) => {
	const url = new URL(req.url, 'http://localhost');
	let body;
	if (req.method !== 'GET' || url.pathname !== '/json') {
		res.statusCode = 404;
		body = { status: 'INVALID_REQUEST', results: [] };
	} else if (!url.searchParams.get('key')) {
		body = { status: 'REQUEST_DENIED', results: [] };
	} else {
		const place = geocode(url.searchParams.get('address') || '');
		body = place
			? { status: 'OK', results: [{ geometry: { location: { lat: place.latitude, lng: place.longitude } } }] }
			: { status: 'ZERO_RESULTS', results: [] };
	}
	res.setHeader('Content-Type', 'application/json');
	res.end(JSON.stringify(body));
}).listen(Number(process.env.PORT) || 8089, '127.0.0.1');
