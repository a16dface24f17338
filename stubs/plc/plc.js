// Substitut del PLC (dispositiu que aquestes màquines no tenen), per a ODB.
// - Costat OPC UA (node-opcua-server): servidor al port i nom de servei de la ConnexioOPC d'ODB.xml, amb les variables
//   dels BindingsOPC i dels heartbeats; canvia NomVarHeartbeatPLC cada segon, com fa el PLC.
// - Costat TCP: escolta al port de la ConfiguracioTCP d'ODB.xml i respon cada DadesTCP_typ rebut amb el seu.
// Ordres (una per línia) pel port d'ordres (--cmd-port, per defecte 4850) o amb: node plc.js --cmd "ordre"
//   set <NodeID o nom> <valor>     valor d'una variable OPC UA (true/false o número)
//   get <NodeID o nom>             mostra el valor d'una variable OPC UA
//   heartbeat stop|start           atura o reprèn el heartbeat OPC UA del PLC
//   tcp <Bool|Usint|Uint|Int|Real|Udint> <index> <valor>   valor d'una variable TCP
//   protocol <valor>               canvia el byte Protocol
//   rebuts                         estructures rebudes d'ODB i quantes duien el heartbeat canviat
"use strict";
const fs = require("fs");
const net = require("net");

function arg(nom, defecte) { const i = process.argv.indexOf(nom); return i >= 0 ? process.argv[i + 1] : defecte; }
const cmdPort = parseInt(arg("--cmd-port", "4850"));

if (arg("--cmd")) {
    const s = net.connect(cmdPort, "127.0.0.1", () => s.end(arg("--cmd") + "\n"));
    s.on("data", (d) => process.stdout.write(d));
    s.on("error", (e) => { console.error(e.message); process.exitCode = 1; });
    return;
}

const { OPCUAServer } = require("node-opcua-server");
const { Variant, DataType } = require("node-opcua-variant");
const { StatusCodes } = require("node-opcua-status-code");
const xml = fs.readFileSync(arg("--config", "ODB.xml"), "utf8");
const atribut = (element, nom) => { const m = element.match(new RegExp("\\b" + nom + "=\"([^\"]*)\"")); return m ? m[1] : null; };
const etiqueta = (text, nom) => { const m = text.match(new RegExp("<" + nom + ">([^<]*)</" + nom + ">")); return m ? m[1] : null; };

// ------------------------------------------------------------------ OPC UA
const connexio = (xml.match(/<ConnexioOPC\b[\s\S]*?(\/>|<\/ConnexioOPC>)/) || [""])[0];
const hbPC = etiqueta(connexio, "NomVarHeartbeatPC");
const hbPLC = etiqueta(connexio, "NomVarHeartbeatPLC");
const variables = new Map(); // NodeID -> {tipus, valor}
for (const m of xml.matchAll(/<VariableOPC\b[^>]*>/g)) variables.set(atribut(m[0], "NodeID"), { tipus: DataType.Double, valor: 0 });
for (const hb of [hbPC, hbPLC]) if (hb) variables.set(hb, { tipus: DataType.Boolean, valor: false });
let heartbeatActiu = true;

function nodeId(nom) {
    if (variables.has(nom)) return nom;
    for (const id of variables.keys()) if (id.endsWith("=" + nom)) return id;
    throw new Error("variable desconeguda: " + nom);
}

async function iniciarOpc() {
    if (!connexio) return;
    const server = new OPCUAServer({
        port: parseInt(atribut(connexio, "Port")), resourcePath: "/" + (atribut(connexio, "NomServei") || ""),
        buildInfo: { productName: "PLC (substitut)" }, allowAnonymous: true
    });
    await server.initialize();
    const ns = server.engine.addressSpace.getOwnNamespace();
    const device = ns.addObject({ organizedBy: server.engine.addressSpace.rootFolder.objects, browseName: "PLC" });
    for (const [id, v] of variables) {
        ns.addVariable({
            componentOf: device, nodeId: id, browseName: id.replace(/^.*=/, ""), dataType: v.tipus,
            minimumSamplingInterval: 50,
            value: {
                get: () => new Variant({ dataType: v.tipus, value: v.valor }),
                set: (variant) => { v.valor = variant.value; return StatusCodes.Good; }
            }
        });
    }
    if (hbPLC) setInterval(() => { if (heartbeatActiu) variables.get(hbPLC).valor = !variables.get(hbPLC).valor; }, 1000);
    await server.start();
    console.log("PLC OPC UA escoltant a " + server.getEndpointUrl());
}

// ------------------------------------------------------------------ TCP
// Disposició de DadesTCP_typ tal com la fa Marshal (ClassDadesPLC.cs, 20 elements per array, little-endian).
const N = 20;
const CAMPS = { Heart_beat: [0, 1, 1], Protocol: [1, 1, 1], Bool: [2, 1, N], Usint: [22, 1, N], Uint: [42, 2, N], Int: [82, 2, N], Real: [124, 4, N], Udint: [204, 4, N] };
const MIDA = 284;
const dades = Buffer.alloc(MIDA);
let rebuts = 0, canvisHeartbeat = 0, heartbeatOdb = 0;

function escriureTcp(tipus, index, valor) {
    const c = CAMPS[tipus];
    if (!c || index < 0 || index >= c[2]) throw new Error("camp TCP desconegut: " + tipus + "[" + index + "]");
    const o = c[0] + index * c[1];
    switch (tipus) {
        case "Uint": dades.writeUInt16LE(valor, o); break;
        case "Int": dades.writeInt16LE(valor, o); break;
        case "Real": dades.writeFloatLE(valor, o); break;
        case "Udint": dades.writeUInt32LE(valor, o); break;
        default: dades.writeUInt8(valor, o);
    }
}

function iniciarTcp() {
    const cfg = (xml.match(/<ConfiguracioTCP\b[^>]*>/) || [null])[0];
    if (!cfg) return;
    const port = parseInt(atribut(cfg, "Port"));
    net.createServer((sock) => {
        let rebut = Buffer.alloc(0);
        let pendents = 0;
        console.log("PLC TCP: client connectat " + sock.remoteAddress + ":" + sock.remotePort);
        sock.on("data", (d) => {
            rebut = Buffer.concat([rebut, d]);
            while (rebut.length >= MIDA) {
                if (rebut[0] !== heartbeatOdb) canvisHeartbeat++;
                heartbeatOdb = rebut[0];
                rebuts++;
                rebut = rebut.subarray(MIDA);
                pendents++;
                // Respon al ritme del cicle del PLC (100 ms), no en un bucle actiu.
                setTimeout(() => {
                    pendents--;
                    dades[0] = dades[0] ? 0 : 1;
                    if (!sock.destroyed) sock.write(Buffer.from(dades));
                }, 100 * pendents);
            }
        });
        sock.on("error", () => { });
        sock.on("close", () => console.log("PLC TCP: client desconnectat"));
    }).listen(port, "127.0.0.1", () => console.log("PLC TCP escoltant a 127.0.0.1:" + port));
}

// ------------------------------------------------------------------ Ordres
function ordre(linia) {
    const p = linia.trim().split(/\s+/);
    switch (p[0]) {
        case "set": {
            const v = variables.get(nodeId(p[1]));
            v.valor = v.tipus === DataType.Boolean ? (p[2] === "true" || p[2] === "1") : parseFloat(p[2]);
            return "ok";
        }
        case "get": return String(variables.get(nodeId(p[1])).valor);
        case "heartbeat": heartbeatActiu = p[1] !== "stop"; return "ok";
        case "tcp": escriureTcp(p[1], parseInt(p[2]), parseFloat(p[3])); return "ok";
        case "protocol": escriureTcp("Protocol", 0, parseInt(p[1])); return "ok";
        case "rebuts": return rebuts + " " + canvisHeartbeat;
        case "": return "";
        default: throw new Error("ordre desconeguda: " + p[0]);
    }
}

net.createServer((sock) => {
    let buf = "";
    sock.on("data", (d) => {
        buf += d;
        let i;
        while ((i = buf.indexOf("\n")) >= 0) {
            const linia = buf.slice(0, i);
            buf = buf.slice(i + 1);
            let resposta;
            try { resposta = ordre(linia); } catch (e) { resposta = "error: " + e.message; }
            sock.write(resposta + "\n");
        }
    });
    sock.on("error", () => { });
}).listen(cmdPort, "127.0.0.1");

iniciarTcp();
iniciarOpc().catch((e) => { console.error(e); process.exit(1); });
