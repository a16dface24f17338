// Substitut de l'API del servidor de vídeo Axxon (host que aquestes màquines no tenen), per a ODB.
//   POST /export/archive/{ApiID}/{inici}/{final}  (yyyyMMddTHHmmss, UTC) -> 202, Location: /export/{id}
//   GET  /export/{id}/status  -> {state, progress, error, files}  (state: 0 esperant, 1 exportant, 2 fet, 3 error)
// El clip (vídeo en negre tan llarg com el que es demana, fet amb ffmpeg) queda a {arrel}/export/{id}/{nom}.
// Amb --user i --password, les peticions sense aquestes credencials (autenticació bàsica) reben 401.
// Ús: node axxon.js --port 8088 --root videos/axxon [--user odb --password odb]
"use strict";
const http = require("http");
const fs = require("fs");
const path = require("path");
const { execFile } = require("child_process");

function arg(nom, defecte) { const i = process.argv.indexOf(nom); return i >= 0 ? process.argv[i + 1] : defecte; }
const port = parseInt(arg("--port", "8088"));
const arrel = arg("--root", "videos/axxon");
const credencials = arg("--user") === undefined ? null : "Basic " + Buffer.from(arg("--user") + ":" + arg("--password", "")).toString("base64");
const exportacions = new Map();
let numExportacio = 0;

function data(t) {
    const m = /^(\d{4})(\d{2})(\d{2})T(\d{2})(\d{2})(\d{2})$/.exec(t);
    return m ? Date.UTC(+m[1], m[2] - 1, +m[3], +m[4], +m[5], +m[6]) : NaN;
}

http.createServer((req, res) => {
    const url = new URL(req.url, "http://localhost");
    let m;
    if (credencials && req.headers.authorization !== credencials) {
        req.resume();
        res.writeHead(401, { "WWW-Authenticate": "Basic" });
        res.end();
    } else if (req.method === "POST" && (m = /^\/export\/archive\/([^/]+)\/([^/]+)\/([^/]+)$/.exec(url.pathname))) {
        req.resume();
        const durada = (data(m[3]) - data(m[2])) / 1000;
        if (!(durada > 0)) { res.writeHead(400); res.end("interval incorrecte"); return; }
        const id = ++numExportacio;
        const nom = m[1] + "_" + m[2] + ".avi";
        const carpeta = path.join(arrel, "export", String(id));
        const e = { state: 1, progress: 0, error: "", files: [] };
        exportacions.set(id, e);
        fs.mkdirSync(carpeta, { recursive: true });
        execFile("ffmpeg", ["-nostdin", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "color=c=black:s=320x240:r=10",
            "-t", String(durada), path.join(carpeta, nom)], (err) => {
            if (err) { e.state = 3; e.error = err.message; }
            else { e.state = 2; e.progress = 1.0; e.files = [nom]; }
        });
        console.log("Exportació " + id + ": " + m[1] + " " + m[2] + " - " + m[3]);
        res.writeHead(202, { Location: "/export/" + id });
        res.end();
    } else if (req.method === "GET" && (m = /^\/export\/(\d+)\/status$/.exec(url.pathname)) && exportacions.has(+m[1])) {
        res.writeHead(200, { "Content-Type": "application/json" });
        res.end(JSON.stringify(exportacions.get(+m[1])));
    } else {
        req.resume();
        res.writeHead(404);
        res.end();
    }
}).listen(port, "127.0.0.1", () => console.log("Axxon (substitut) escoltant a 127.0.0.1:" + port + ", arrel " + path.resolve(arrel)));
