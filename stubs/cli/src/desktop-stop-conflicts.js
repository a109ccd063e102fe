// Stand-in for the WELVEMEX CLI's conflict stopper, not the CLI itself: reads {conflicts, force} on
// stdin, ends those processes (force: at once), and writes {ok, remaining} with the ones still running.
'use strict';

function running(pid) {
  try { process.kill(pid, 0); return true; } catch (error) { return error.code === 'EPERM'; }
}

let input = '';
process.stdin.on('data', chunk => { input += chunk; });
process.stdin.on('end', () => {
  const request = JSON.parse(input);
  const pids = (request.conflicts || []).map(conflict => Number(conflict.pid)).filter(pid => pid > 0);
  for (const pid of pids) {
    try { process.kill(pid, request.force ? 'SIGKILL' : 'SIGTERM'); } catch (error) { /* already ended, or not ours: checked below */ }
  }
  const deadline = Date.now() + 5000;
  const wait = () => {
    const remaining = pids.filter(running);
    if (remaining.length === 0 || Date.now() > deadline) {
      process.stdout.write(JSON.stringify({ ok: true, remaining: remaining.map(pid => ({ pid })) }));
      return;
    }
    setTimeout(wait, 100);
  };
  wait();
});
