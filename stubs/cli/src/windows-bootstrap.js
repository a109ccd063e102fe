// Stand-in for the WELVEMEX CLI's Windows bootstrap, not the CLI itself: with --desktop it starts
// WelvemexDesktop.exe --selected from the program's folder (the one above cli/) and ends with its exit code.
'use strict';
const path = require('path');
const { spawn } = require('child_process');

if (!process.argv.includes('--desktop')) {
  process.stderr.write('usage: windows-bootstrap.js --desktop\n');
  process.exit(2);
}
const desktop = spawn(path.join(__dirname, '..', '..', 'WelvemexDesktop.exe'), ['--selected'], { stdio: 'inherit' });
desktop.on('error', error => { process.stderr.write(error.message + '\n'); process.exit(1); });
desktop.on('exit', code => process.exit(code === null ? 1 : code));
