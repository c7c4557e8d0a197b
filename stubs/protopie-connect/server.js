// STAND-IN for ProtoPie Connect (a desktop app that can't be had here), not the real thing.
// A Socket.IO server (npm's socket.io does the transport) on 127.0.0.1:
//   node server.js [port]          (default 9981)
// Prints one JSON line per event a client emits: {"event":"ppMessage","data":{...}}.
// Each stdin line `ID VALUE` goes to every connected client as ppMessage {messageId: ID, value: VALUE};
// a line that starts with `{` is sent as the ppMessage payload itself, e.g. {"messageId":"KNOCK","value":0.5}.
const http = require('http');
const readline = require('readline');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || 9981);
const httpServer = http.createServer();
const io = new Server(httpServer);

io.on('connection', socket => {
  console.error(`client connected: ${socket.id}`);
  socket.onAny((event, data) => console.log(JSON.stringify({ event, data })));
  socket.on('disconnect', reason => console.error(`client disconnected: ${reason}`));
});

readline.createInterface({ input: process.stdin }).on('line', line => {
  if (line.startsWith('{')) return io.emit('ppMessage', JSON.parse(line));
  const m = /^(\S+)\s?(.*)$/.exec(line.trim());
  if (m) io.emit('ppMessage', { messageId: m[1], value: m[2] });
});

httpServer.listen(port, '127.0.0.1', () => console.error(`listening on 127.0.0.1:${port}`));
