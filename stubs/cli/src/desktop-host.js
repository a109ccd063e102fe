// Stand-in for the WELVEMEX CLI's desktop host, not the CLI itself: it keeps the desktop's
// state in memory, starting from preview.json in the program's folder, and changes it in the
// plain way for each action that the desktop sends. It reads no conversation, starts no
// provider and signs in nowhere. Protocol: JSON lines on stdin (actions) and stdout (frames).
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const readline = require('readline');

const program = path.join(__dirname, '..', '..');
const sample = JSON.parse(fs.readFileSync(path.join(program, 'preview.json'), 'utf8'));
const status = sample.status;
const details = sample.details || {};
const pidFile = path.join(os.tmpdir(), 'welvemex-desktop-host.pid');
let serving = false;
let runCount = 0;

function write(frame) { process.stdout.write(JSON.stringify(frame) + '\n'); }
function sendStatus() { if (serving) write({ type: 'status', status }); }

function otherHost() {
  try {
    const pid = Number(fs.readFileSync(pidFile, 'utf8'));
    if (!pid || pid === process.pid) return 0;
    process.kill(pid, 0);
    return pid;
  } catch (error) {
    return 0;
  }
}

// Serves only while no other stand-in host runs; else it names that one as a conflict.
function connect() {
  const pid = otherHost();
  if (pid) {
    serving = false;
    write({ type: 'error', message: 'Another WELVEMEX CLI process is running.', conflicts: [{ pid }] });
    return;
  }
  fs.writeFileSync(pidFile, String(process.pid));
  serving = true;
  status.connection = Object.assign({}, status.connection, { state: 'online', error: '', lastSuccessAt: new Date().toISOString() });
  sendStatus();
}

function sessions() { return status.sessionSupervision.sessions; }
function runs() { return status.deliveryHooks.runs; }
function findSession(message) {
  const session = sessions().find(item => item.provider === message.provider && item.session === message.session);
  if (!session) throw new Error('No such conversation.');
  return session;
}
function findRun(message) {
  const run = runs().find(item => item.provider === message.provider && item.session === message.session && item.taskId === message.taskId);
  if (!run) throw new Error('No such supervised task.');
  return run;
}
function check(condition, message) { if (!condition) throw new Error(message); }

function enroll(message) {
  const session = findSession(message);
  check(!session.binding || !session.binding.taskId, 'This conversation is already supervised.');
  if (message.mode !== 'managed') { session.binding = { mode: message.mode }; return; }
  const limits = message.limits || {};
  const taskId = 'stand-in-run-' + (++runCount);
  runs().push({
    provider: message.provider, session: message.session, taskId, managed: true, state: 'active', phase: 'executing',
    objective: message.objective, autonomyPolicy: message.policy, nextStep: '', continuations: 0,
    maxContinuations: limits.maxContinuations, deadline: Date.now() + limits.maxMinutes * 60000,
    canPause: true, canStop: true, canSetPolicy: true,
    acceptanceCriteria: message.acceptanceCriteria,
    verification: { verified: 0, total: message.acceptanceCriteria.length, pending: message.acceptanceCriteria.map(item => item.id), results: {} }
  });
  session.binding = { mode: message.mode, taskId };
}

function verify(run, criterionId) {
  const verification = run.verification;
  check(verification.pending.includes(criterionId), 'That criterion is not waiting for verification.');
  verification.pending = verification.pending.filter(id => id !== criterionId);
  verification.results[criterionId] = { source: 'user', checkedAt: Date.now() };
  verification.verified += 1;
  if (verification.pending.length === 0) run.state = 'completed';
}

function association(message) {
  const value = findSession(message).actionAssociation;
  check(value, 'This conversation has no Action association.');
  return value;
}

const actions = {
  refresh() {},
  reconnect() {},
  delivery_pause(message) { const run = findRun(message); run.state = 'paused'; run.canPause = false; run.canResume = true; },
  delivery_resume(message) { const run = findRun(message); run.state = 'active'; run.canPause = true; run.canResume = false; },
  delivery_replan(message) { const run = findRun(message); delete run.pendingApproval; run.canReplan = false; run.state = 'active'; },
  delivery_stop(message) {
    const run = findRun(message);
    run.state = 'stopped';
    for (const flag of ['canPause', 'canResume', 'canStop', 'canApprove', 'canReject', 'canReplan', 'canSetPolicy']) run[flag] = false;
  },
  delivery_approve(message) {
    const run = findRun(message);
    check(run.pendingApproval && run.pendingApproval.id === message.approvalId, 'That approval is no longer pending.');
    run.approvedAction = { id: run.pendingApproval.id, action: { summary: run.pendingApproval.summary, scope: run.pendingApproval.scope } };
    delete run.pendingApproval;
  },
  delivery_reject(message) {
    const run = findRun(message);
    check(run.pendingApproval && run.pendingApproval.id === message.approvalId, 'That approval is no longer pending.');
    run.pendingApproval.denied = true;
    run.canReplan = true;
  },
  delivery_verify(message) { verify(findRun(message), message.criterionId); },
  delivery_set_policy(message) { findRun(message).autonomyPolicy = message.autonomyPolicy; },
  delivery_dependency_ready(message) {
    const run = findRun(message);
    check(run.dependencyWait && run.dependencyWait.id === message.waitId, 'That dependency is no longer awaited.');
    delete run.dependencyWait;
    run.state = 'active';
  },
  session_answer(message) {
    const run = findRun(message);
    check(run.understandingQuestion && run.understandingQuestion.id === message.questionId, 'That question is no longer open.');
    delete run.understandingQuestion;
    run.phase = 'executing';
  },
  session_analyze(message) {
    findSession(message).analysis = { state: 'uncertain', reason: 'The stand-in CLI cannot read conversations.' };
  },
  session_enroll: enroll,
  session_auto_continue(message) { findSession(message).autoContinue = message.autoContinue === true; },
  session_unmonitor(message) { delete findSession(message).binding; },
  session_open() { throw new Error('The stand-in CLI cannot open provider apps.'); },
  session_action_select(message) {
    const value = association(message);
    const action = value.candidates.find(item => item.id === message.actionId);
    check(action, 'No such Action.');
    value.binding = { revision: (value.binding ? value.binding.revision : 0) + 1, action };
  },
  session_action_unlink(message) { const value = association(message); value.binding = { revision: value.binding.revision + 1 }; },
  session_action_refresh(message) { association(message); },
  session_deadline_decide(message) {
    const deadline = findSession(message).actionDeadline;
    check(deadline && deadline.options.some(item => item.id === message.choice), 'No such decision.');
    deadline.decision = { choice: message.choice, revision: ((deadline.decision || {}).revision || 0) + 1 };
    deadline.status = 'decided';
  },
  sign_in() { status.auth = { state: 'signed_in', userLabel: os.userInfo().username }; },
  provider_sign_in(message) { status.providers[message.provider].state = 'ready'; },
  plugin_setup() { status.pluginSetup = { state: 'ready', refreshPending: false }; },
  update_check() { status.update = { state: 'up_to_date', message: 'WELVEMEX ' + status.version + ' is the newest version.' }; },
  update_download() { throw new Error('No update is available.'); }
};

readline.createInterface({ input: process.stdin }).on('line', line => {
  let message;
  try { message = JSON.parse(line); } catch (error) { return; }
  if (message.action === 'quit') {
    write({ type: 'result', id: message.id, ok: true, message: '' });
    if (serving) fs.rmSync(pidFile, { force: true });
    process.exit(0);
  }
  if (message.action === 'reconnect' && !serving) { connect(); if (!serving) return; }
  if (!serving) { write({ type: 'result', id: message.id, ok: false, message: 'Not connected.' }); return; }
  if (message.action === 'task_detail') { write({ type: 'task_detail', id: message.id, taskKey: message.taskKey, task: details[message.taskKey] || {} }); return; }
  const action = actions[message.action];
  try {
    if (!action) throw new Error('Unknown action: ' + message.action);
    action(message);
    write({ type: 'result', id: message.id, ok: true, message: '' });
    sendStatus();
  } catch (error) {
    write({ type: 'result', id: message.id, ok: false, message: error.message });
  }
});
process.stdin.on('end', () => { if (serving) fs.rmSync(pidFile, { force: true }); process.exit(0); });

connect();
setInterval(sendStatus, 10000);
