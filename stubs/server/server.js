// Stand-in for the central server that commands the collectors (ZenneLia services) over Socket.IO.
// It accepts the service's connection (Engine.IO 4, polling then WebSocket upgrade), prints every
// event a collector emits as one JSON line on stdout ({"event": ..., "data": ...}), acks
// `save-afd-data` with {success: true}, and answers a collector's own `sync-machines-settings`
// request with the last machine list a tester sent.
// A tester sends events to every connected collector through a small HTTP endpoint on loopback:
//   POST /tester/command                 body: a command (type, id, machineId, origin, trace, date, data)
//   POST /tester/sync-machines-settings  body: {licenseId, date, data: {force, triggerMachineId, machines: [...]}}
//   POST /tester/check-ping              body: anything (sent as is)
// It answers {"sent": <number of connected collectors>}.
// Port: first argument, else PORT, else 8020 (the port in ZenneLia's appsettings.json).
// Its first stdout line is {"listening": <port>}.
const http = require("http");
const { Server } = require("socket.io");

const port = Number(process.argv[2] || process.env.PORT || 8020);
const testerEvents = ["command", "sync-machines-settings", "check-ping"];
let lastMachineList = { licenseId: "", date: "", data: { force: false, machines: [] } };

const print = (line) => process.stdout.write(JSON.stringify(line) + "\n");

const server = http.createServer((req, res) => {
  const event = req.url.replace(/^\/tester\//, "");
  if (req.method !== "POST" || !req.url.startsWith("/tester/") || !testerEvents.includes(event)) {
    res.writeHead(404).end();
    return;
  }
  let body = "";
  req.on("data", (chunk) => (body += chunk));
  req.on("end", () => {
    let payload;
    try {
      payload = body ? JSON.parse(body) : {};
    } catch (e) {
      res.writeHead(400).end(e.message);
      return;
    }
    if (event === "sync-machines-settings") lastMachineList = payload;
    io.emit(event, payload);
    res.writeHead(200, { "Content-Type": "application/json" }).end(JSON.stringify({ sent: io.of("/").sockets.size }));
  });
});

const io = new Server(server);

io.on("connection", (socket) => {
  socket.onAny((event, ...args) => {
    const ack = typeof args[args.length - 1] === "function" ? args.pop() : null;
    print({ event, data: args.length === 1 ? args[0] : args });
    if (event === "save-afd-data" && ack) ack({ success: true });
    if (event === "sync-machines-settings") socket.emit("sync-machines-settings", lastMachineList);
  });
});

server.listen(port, "127.0.0.1", () => print({ listening: port }));
