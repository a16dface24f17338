// Pont de SCPLibrary (substitut): fa la feina OPC UA amb node-opcua-client.
// Parla línies JSON per stdin/stdout amb SCPLibrary (C#):
//   petició {rq, op, ...}  ->  resposta {rq, ok, value?, error?}
//   esdeveniments {ev:"estat", id, estat} i {ev:"valor", handle, value}
"use strict";
const readline = require("readline");
const { OPCUAClient, ClientSubscription, ClientMonitoredItem, AttributeIds, TimestampsToReturn,
    DataType, MessageSecurityMode, SecurityPolicy } = require("node-opcua-client");

const connexions = new Map(); // id -> {client, session, subscription}
const items = new Map();      // handle -> monitoredItem

function enviar(obj) { process.stdout.write(JSON.stringify(obj) + "\n"); }
function valorJson(dv) {
    const v = dv && dv.value ? dv.value.value : null;
    return (typeof v === "bigint") ? Number(v) : (v === undefined ? null : v);
}
function connexio(id) {
    const c = connexions.get(id);
    if (!c || !c.session) throw new Error("Connexió " + id + " no oberta");
    return c;
}

const ops = {
    async open(m) {
        await ops.close(m);
        const client = OPCUAClient.create({
            applicationName: "ODB", clientName: m.session, endpointMustExist: false,
            securityMode: MessageSecurityMode.None, securityPolicy: SecurityPolicy.None,
            connectionStrategy: { maxRetry: 1, initialDelay: 500, maxDelay: 2000 }
        });
        client.on("connection_lost", () => enviar({ ev: "estat", id: m.id, estat: "CommunicationFault" }));
        client.on("connection_reestablished", () => enviar({ ev: "estat", id: m.id, estat: "Running" }));
        try {
            await client.connect(m.url);
            const session = await client.createSession();
            const subscription = ClientSubscription.create(session, {
                requestedPublishingInterval: m.publishingInterval || 100, requestedLifetimeCount: 1000,
                requestedMaxKeepAliveCount: 10, maxNotificationsPerPublish: 1000, publishingEnabled: true, priority: 10
            });
            connexions.set(m.id, { client, session, subscription });
        } catch (e) {
            await client.disconnect().catch(() => { });
            throw e;
        }
    },
    async close(m) {
        const c = connexions.get(m.id);
        if (!c) return;
        connexions.delete(m.id);
        for (const [h, it] of items) if (it.connectorId === m.id) items.delete(h);
        try { await c.session.close(true); } catch (e) { }
        await c.client.disconnect().catch(() => { });
    },
    async monitor(m) {
        const c = connexio(m.id);
        const item = ClientMonitoredItem.create(c.subscription, { nodeId: m.node, attributeId: AttributeIds.Value },
            { samplingInterval: m.sampling, discardOldest: true, queueSize: 10 }, TimestampsToReturn.Both);
        await new Promise((resolve, reject) => {
            item.once("initialized", resolve);
            item.once("err", (e) => reject(new Error(String(e))));
        });
        item.connectorId = m.id;
        items.set(m.handle, item);
        item.on("changed", (dv) => enviar({ ev: "valor", handle: m.handle, value: valorJson(dv) }));
    },
    async unmonitor(m) {
        const item = items.get(m.handle);
        items.delete(m.handle);
        if (item) await item.terminate().catch(() => { });
    },
    async read(m) {
        const dv = await connexio(m.id).session.read({ nodeId: m.node, attributeId: AttributeIds.Value });
        if (!dv.statusCode.isGood()) throw new Error(dv.statusCode.toString());
        return valorJson(dv);
    },
    async write(m) {
        const s = connexio(m.id).session;
        const tipus = await s.read({ nodeId: m.node, attributeId: AttributeIds.DataType });
        const dataType = tipus.value.value ? tipus.value.value.value : DataType.Boolean;
        const sc = await s.write({ nodeId: m.node, attributeId: AttributeIds.Value, value: { value: { dataType, value: m.value } } });
        if (!sc.isGood()) throw new Error(sc.toString());
    }
};

const rl = readline.createInterface({ input: process.stdin });
rl.on("line", async (linia) => {
    let m;
    try { m = JSON.parse(linia); } catch (e) { return; }
    try {
        const value = await ops[m.op](m);
        enviar({ rq: m.rq, ok: true, value: value === undefined ? null : value });
    } catch (e) {
        enviar({ rq: m.rq, ok: false, error: e.message });
    }
});
rl.on("close", () => process.exit(0));
// El pont acaba amb ODB (quan es tanca l'entrada): un Ctrl+C al terminal és per a ODB, que encara tanca les connexions.
process.on("SIGINT", () => { });
