// Stand-in for the NIS2 Workbench web app that Setup.exe carries: answers on port 4203 with its title.
const http = require('http');
http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/plain' });
  res.end('NIS2 Workbench\n');
}).listen(4203, 'localhost', () => console.log('NIS2 Workbench at http://localhost:4203'));
