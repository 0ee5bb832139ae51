// Steht für einen GraphQL-Dienst über HTTP (POST /graphql und /graphql/<datenbank>), gegen den
// melsano --port graphql fragt. Ein kleines Schema mit Kunden im Speicher, auf dem npm-Paket graphql.
// Adresse und Port: GRAPHQL_HOST (Vorgabe 127.0.0.1), GRAPHQL_PORT (Vorgabe 4000).
'use strict';
const http = require('node:http');
const { buildSchema, graphql } = require('graphql');

const schema = buildSchema(`
  type Kunde { id: Int!, name: String!, ort: String }
  type Query { kunden: [Kunde!]!, kunde(id: Int!): Kunde }
  type Mutation { neuerKunde(name: String!, ort: String): Kunde! }
`);

const kunden = [
  { id: 1, name: 'Anna', ort: 'Bern' },
  { id: 2, name: 'Bo', ort: null },
];

const wurzel = {
  kunden: () => kunden,
  kunde: ({ id }) => kunden.find((k) => k.id === id) ?? null,
  neuerKunde: ({ name, ort }) => {
    const kunde = { id: kunden.length + 1, name, ort: ort ?? null };
    kunden.push(kunde);
    return kunde;
  },
};

const server = http.createServer((anfrage, antwort) => {
  const pfad = anfrage.url.split('?')[0];
  if (anfrage.method !== 'POST' || !(pfad === '/graphql' || pfad.startsWith('/graphql/'))) {
    antwort.writeHead(404, { 'Content-Type': 'text/plain' });
    antwort.end('Nicht gefunden');
    return;
  }
  const teile = [];
  anfrage.on('data', (teil) => teile.push(teil));
  anfrage.on('end', async () => {
    let koerper;
    try {
      koerper = JSON.parse(Buffer.concat(teile).toString('utf8'));
    } catch {
      antwort.writeHead(400, { 'Content-Type': 'application/json' });
      antwort.end(JSON.stringify({ errors: [{ message: 'Der Körper ist kein JSON.' }] }));
      return;
    }
    const ergebnis = await graphql({
      schema,
      source: String(koerper.query ?? ''),
      rootValue: wurzel,
      variableValues: koerper.variables ?? undefined,
    });
    antwort.writeHead(200, { 'Content-Type': 'application/json' });
    antwort.end(JSON.stringify(ergebnis));
  });
});

server.listen(Number(process.env.GRAPHQL_PORT ?? 4000), process.env.GRAPHQL_HOST ?? '127.0.0.1');
