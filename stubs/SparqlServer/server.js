// Steht für einen SPARQL-1.1-Dienst über HTTP (POST /sparql und /sparql/<datenbank>, Körper
// application/sparql-query oder application/sparql-update), gegen den melsano --port sparql fragt.
// Ein Speicher im Arbeitsspeicher je Datenbank, auf dem npm-Paket oxigraph, mit ein paar Tripeln.
// Adresse und Port: SPARQL_HOST (Vorgabe 127.0.0.1), SPARQL_PORT (Vorgabe 4001).
'use strict';
const http = require('node:http');
const oxigraph = require('oxigraph');

const anfang = `
@prefix ex: <http://example.org/> .
ex:anna ex:name "Anna" ; ex:ort "Bern" .
ex:bo ex:name "Bo" .
`;

const speicher = new Map();
function store(name) {
  if (!speicher.has(name)) {
    const neu = new oxigraph.Store();
    neu.load(anfang, { format: 'text/turtle' });
    speicher.set(name, neu);
  }
  return speicher.get(name);
}

const server = http.createServer((anfrage, antwort) => {
  const pfad = anfrage.url.split('?')[0];
  if (anfrage.method !== 'POST' || !(pfad === '/sparql' || pfad.startsWith('/sparql/'))) {
    antwort.writeHead(404, { 'Content-Type': 'text/plain' });
    antwort.end('Nicht gefunden');
    return;
  }
  const datenbank = decodeURIComponent(pfad.slice('/sparql'.length).replace(/^\//, ''));
  const art = (anfrage.headers['content-type'] ?? '').split(';')[0].trim();
  const teile = [];
  anfrage.on('data', (teil) => teile.push(teil));
  anfrage.on('end', () => {
    const text = Buffer.concat(teile).toString('utf8');
    const ziel = store(datenbank);
    try {
      if (art === 'application/sparql-update') {
        ziel.update(text);
        antwort.writeHead(204);
        antwort.end();
        return;
      }
      if (art !== 'application/sparql-query') {
        antwort.writeHead(415, { 'Content-Type': 'text/plain' });
        antwort.end('Erwartet application/sparql-query oder application/sparql-update.');
        return;
      }
      let rumpf;
      let typ = 'application/sparql-results+json';
      try {
        rumpf = ziel.query(text, { results_format: typ });
      } catch (fehler) {
        // CONSTRUCT und DESCRIBE liefern einen Graphen, der als Turtle geht.
        if (!/CONSTRUCT|DESCRIBE/i.test(text)) throw fehler;
        typ = 'text/turtle';
        rumpf = ziel.query(text, { results_format: typ });
      }
      antwort.writeHead(200, { 'Content-Type': typ });
      antwort.end(rumpf);
    } catch (fehler) {
      antwort.writeHead(400, { 'Content-Type': 'text/plain' });
      antwort.end(String(fehler && fehler.message ? fehler.message : fehler));
    }
  });
});

server.listen(Number(process.env.SPARQL_PORT ?? 4001), process.env.SPARQL_HOST ?? '127.0.0.1');
