// Stand-in for the PriteTor back end (the Node service src/server.js the launcher starts).
// Written for running the client here; it is not the real service.
// Node's own modules only. Route modules records.js, subjects.js, documents.js plug in via `api`
// (api.route registers a handler; see the api object below).
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const url = require('url');
const chain = require('./chain');

const ROOT = path.resolve(__dirname, '..');
const DATA = path.resolve(process.env.CRA_DATA || path.join(ROOT, 'data'));
const CONTENT = path.join(ROOT, 'content');
const PORT = Number(process.env.CRA_PORT) || 8816;
const DEMO_PASSWORD = '<demo-password>';
const POLICY = { passwordMinLength: 8, maxFailedLogins: 5, lockoutMinutes: 15, idleTimeoutMinutes: 30 };
const NONCE_SEC = 120;
const COOKIE = 'pritetor_sid';
const CONTENT_KEYS = ['concepts', 'lifecycle', 'cra-tasks', 'crc-tasks', 'checklists', 'workflows',
  'quiz', 'cases', 'glossary', 'templates', 'regulations'];

// ---- roles and permissions ----
const ALL = ['cra', 'crc', 'pi', 'qa', 'admin'];
const PERMS = {
  'content.read': ALL, 'state.write': ALL, 'record.read': ALL,
  'record.create': ['cra', 'crc', 'pi', 'qa'], 'record.step': ['cra', 'crc', 'pi', 'qa'], 'record.admin': ['admin'],
  'subject.read': ALL, 'subject.write': ['cra', 'crc', 'pi'], 'subject.admin': ['admin'],
  'document.read': ALL, 'document.write': ['cra', 'crc', 'pi', 'qa'], 'document.admin': ['admin'],
  'user.manage': ['admin'], 'audit.read': ['admin', 'qa'],
};
const LABELS = { cra: 'CRA 临床监查员', crc: 'CRC 临床协调员', pi: '主要研究者', qa: 'QA 专员', admin: '系统管理员' };
const ROLES = {};
for (const r of ALL) ROLES[r] = { labelZh: LABELS[r], permissions: Object.keys(PERMS).filter(p => PERMS[p].includes(r)) };
const DEMO_USERS = [
  ['demo_cra', '演示 CRA', 'cra', '临床运营部'], ['demo_crc', '演示 CRC', 'crc', '研究中心'],
  ['demo_pi', '演示 PI', 'pi', '研究中心'], ['demo_qa', '演示 QA', 'qa', '质量保证部'],
  ['admin', '演示管理员', 'admin', '信息部'],
];

// ---- the api object ----
class HttpError extends Error {
  constructor(status, code, message) { super(message); this.status = status; this.code = code; }
}
class TextReply { constructor(body, type) { this.body = body; this.type = type; } }
const routes = [];
const api = { ROOT, DATA, CONTENT };

api.isoNow = () => new Date().toISOString();
api.fail = (status, code, message) => { throw new HttpError(status, code, message); };
api.text = (body, contentType) => new TextReply(String(body), contentType || 'text/plain; charset=utf-8');

api.route = (method, pattern, handler, opts) => {
  const keys = [];
  const src = pattern.split(/(:[A-Za-z_]\w*)/).map(part => {
    if (part.startsWith(':')) { keys.push(part.slice(1)); return '([^/]+?)'; }
    return part.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');
  }).join('');
  routes.push({ method: method.toUpperCase(), re: new RegExp('^' + src + '$'), keys, handler, opts: opts || {} });
};

function dataPath(name) {
  const p = path.resolve(DATA, name);
  if (!p.startsWith(DATA + path.sep)) throw new Error('bad data name: ' + name);
  return p;
}
api.readData = (name, fallback) => {
  const p = dataPath(name);
  if (!fs.existsSync(p)) return fallback;
  return JSON.parse(fs.readFileSync(p, 'utf8').replace(/^\uFEFF/, ''));
};
api.writeData = (name, obj) => {
  const p = dataPath(name);
  fs.mkdirSync(path.dirname(p), { recursive: true });
  const tmp = p + '.' + process.pid + '.tmp';
  fs.writeFileSync(tmp, JSON.stringify(obj, null, 2), 'utf8');
  fs.renameSync(tmp, p);
};
// Parsed content/<name>.json, or null when the file is missing.
api.content = (name) => {
  const p = path.join(CONTENT, name + '.json');
  if (!fs.existsSync(p)) return null;
  return JSON.parse(fs.readFileSync(p, 'utf8').replace(/^\uFEFF/, ''));
};
api.hasPerm = (user, perm) => !!(user && ROLES[user.role] && ROLES[user.role].permissions.includes(perm));

// ---- accounts ----
function loadAccounts() { return api.readData('accounts.json', { accounts: [] }).accounts; }
function saveAccounts(list) { api.writeData('accounts.json', { accounts: list }); }
function findAccount(list, username) { return list.find(a => a.username === username); }

function hashPassword(pw) {
  const salt = crypto.randomBytes(16);
  return 'scrypt$' + salt.toString('hex') + '$' + crypto.scryptSync(String(pw), salt, 32).toString('hex');
}
function checkHash(pw, stored) {
  const [kind, salt, hash] = String(stored || '').split('$');
  if (kind !== 'scrypt' || !salt || !hash) return false;
  const got = crypto.scryptSync(String(pw), Buffer.from(salt, 'hex'), 32);
  const want = Buffer.from(hash, 'hex');
  return got.length === want.length && crypto.timingSafeEqual(got, want);
}
function policyProblem(pw) {
  pw = String(pw || '');
  const classes = [/[a-z]/, /[A-Z]/, /[0-9]/, /[^A-Za-z0-9]/].filter(re => re.test(pw)).length;
  if (pw.length < POLICY.passwordMinLength || classes < 3)
    return '口令至少 ' + POLICY.passwordMinLength + ' 位，且须包含大写字母、小写字母、数字、符号中的至少 3 类';
  return null;
}
function tempPassword() {
  const sets = ['ABCDEFGHJKLMNPQRSTUVWXYZ', 'abcdefghijkmnpqrstuvwxyz', '23456789'];
  let s = '';
  for (let i = 0; i < 12; i++) { const set = sets[i % 3]; s += set[crypto.randomInt(set.length)]; }
  return s;
}
// The account without its secrets (ctx.user); toUser() adds the role's permissions (API.md `user`).
function publicAccount(a) {
  const { passwordHash, failedLogins, lockedUntil, ...rest } = a;
  return rest;
}
function toUser(a) {
  return { username: a.username, fullName: a.fullName, role: a.role, department: a.department || '',
    permissions: ROLES[a.role] ? ROLES[a.role].permissions : [], isDemo: !!a.isDemo,
    lastLoginAt: a.lastLoginAt || null, mustChangePassword: !!a.mustChangePassword };
}
api.verifyPassword = (username, password) => {
  const a = findAccount(loadAccounts(), String(username || ''));
  return !!a && a.status === 'active' && checkHash(password, a.passwordHash);
};
api.fullName = (username) => {
  const a = findAccount(loadAccounts(), username);
  return (a && a.fullName) || username;
};

// Usernames become folder names (DATA/users/<username>), so names Windows cannot use are refused too.
function badUsername(u) {
  return !/^[A-Za-z0-9._-]{3,32}$/.test(u) || /\.$/.test(u) || /^(con|prn|aux|nul|com\d|lpt\d)(\..*)?$/i.test(u);
}

// ---- security log (HMAC chain) ----
const LOG = path.join(DATA, 'security.log');
let auditKey = '';
let lastHmac = '';
function logLines() {
  return fs.existsSync(LOG) ? fs.readFileSync(LOG, 'utf8').split('\n').filter(l => l.trim()) : [];
}
api.audit = (event, username, reason, note) => {
  const e = { at: api.isoNow(), event: String(event || ''), username: String(username || ''),
    reason: String(reason == null ? '' : reason), note: String(note == null ? '' : note), prev: lastHmac };
  e.hmac = chain.entryHmac(auditKey, e);
  fs.appendFileSync(LOG, JSON.stringify(e) + '\n', 'utf8');
  lastHmac = e.hmac;
};
api.verifyChain = () => chain.verify(logLines(), auditKey);

// ---- sessions and one-time codes (in memory) ----
const sessions = new Map(); // sid -> {username, lastSeen}
const nonces = new Map();   // username -> [{nonce, at}]
function cookieSid(req) {
  const m = new RegExp('(?:^|;\\s*)' + COOKIE + '=([0-9a-f]{64})(?:;|$)').exec(req.headers.cookie || '');
  return m ? m[1] : null;
}
// The session's active account, or null; touching it restarts the idle clock.
function sessionUser(req) {
  const sid = cookieSid(req);
  const s = sid && sessions.get(sid);
  if (!s) return { user: null };
  if (Date.now() - s.lastSeen > POLICY.idleTimeoutMinutes * 60000) { sessions.delete(sid); return { user: null, expired: true }; }
  const a = findAccount(loadAccounts(), s.username);
  if (!a || a.status !== 'active') { sessions.delete(sid); return { user: null }; }
  s.lastSeen = Date.now();
  return { user: publicAccount(a), sid };
}
api.consumeNonce = (username, nonce) => {
  const list = nonces.get(username) || [];
  const i = list.findIndex(n => n.nonce === String(nonce || '').trim() && Date.now() - n.at <= NONCE_SEC * 1000);
  if (i < 0) return false;
  list.splice(i, 1);
  return true;
};

// ---- HTTP core ----
function send(res, status, body, type, headers) {
  const buf = Buffer.from(body, 'utf8');
  res.writeHead(status, Object.assign({ 'Content-Type': type, 'Content-Length': buf.length, 'Cache-Control': 'no-store' }, headers || {}));
  res.end(buf);
}
function sendJson(res, status, obj, headers) { send(res, status, JSON.stringify(obj), 'application/json; charset=utf-8', headers); }

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = []; let size = 0;
    req.on('data', c => { size += c.length; if (size <= 10 * 1024 * 1024) chunks.push(c); });
    req.on('end', () => {
      if (size > 10 * 1024 * 1024) return reject(new HttpError(413, 'BAD_REQUEST', '请求内容过大'));
      const text = Buffer.concat(chunks).toString('utf8').replace(/^\uFEFF/, '').trim();
      if (!text) return resolve({});
      try { const v = JSON.parse(text); resolve(v == null ? {} : v); }
      catch (e) { reject(new HttpError(400, 'BAD_REQUEST', '请求内容不是有效的 JSON')); }
    });
    req.on('error', reject);
  });
}

async function handle(req, res) {
  const ctx = { method: req.method };
  try {
    const u = new url.URL(req.url, 'http://127.0.0.1');
    ctx.path = u.pathname;
    ctx.query = Object.fromEntries(u.searchParams);
    ctx.body = await readBody(req);
    let route = null, m = null;
    for (const r of routes) if (r.method === req.method && (m = r.re.exec(ctx.path))) { route = r; break; }
    if (!route) api.fail(404, 'NOT_FOUND', '接口不存在：' + req.method + ' ' + ctx.path);
    ctx.params = {};
    route.keys.forEach((k, i) => {
      try { ctx.params[k] = decodeURIComponent(m[i + 1]); } catch (e) { api.fail(400, 'BAD_REQUEST', '路径参数无效'); }
    });
    const s = sessionUser(req);
    ctx.user = s.user; ctx.sid = s.sid;
    if (route.opts.auth !== false && !ctx.user)
      api.fail(401, 'AUTH_REQUIRED', s.expired ? '会话已超时（空闲 ' + POLICY.idleTimeoutMinutes + ' 分钟），请重新登录' : '请先登录');
    if (route.opts.perm && !api.hasPerm(ctx.user, route.opts.perm)) api.fail(403, 'FORBIDDEN', '当前角色没有此操作的权限');
    const out = await route.handler(ctx);
    const headers = ctx.setCookie ? { 'Set-Cookie': ctx.setCookie } : {};
    if (out instanceof TextReply) send(res, 200, out.body, out.type, headers);
    else sendJson(res, 200, out === undefined ? { ok: true } : out, headers);
  } catch (e) {
    if (e instanceof HttpError) return sendJson(res, e.status, { error: e.code, message: e.message });
    console.error(new Date().toISOString(), req.method, req.url, e && e.stack || e);
    sendJson(res, 500, { error: 'INTERNAL', message: '服务内部错误：' + (e && e.message || e) });
  }
}

function setCookie(ctx, sid) {
  ctx.setCookie = sid ? COOKIE + '=' + sid + '; Path=/; HttpOnly; SameSite=Strict'
    : COOKIE + '=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0';
}

// ---- routes: service and auth ----
api.route('GET', '/api/health', () => ({ app: 'PriteTor', ok: true, time: api.isoNow() }), { auth: false });
api.route('GET', '/api/meta', () => ({
  app: 'PriteTor', roles: ROLES, permissions: Object.keys(PERMS), policy: POLICY,
  builtinEnabled: true, demoPassword: DEMO_PASSWORD,
}), { auth: false });

api.route('POST', '/api/auth/login', (ctx) => {
  const username = String(ctx.body.username || '').trim().slice(0, 64);
  const password = String(ctx.body.password || '');
  if (!username || !password) api.fail(400, 'BAD_REQUEST', '请输入用户名与口令');
  const list = loadAccounts();
  const a = findAccount(list, username);
  if (!a) { api.audit('login.failure', username, '账号不存在'); api.fail(401, 'LOGIN_FAILED', '用户名或口令错误'); }
  if (a.lockedUntil && Date.parse(a.lockedUntil) > Date.now()) {
    const min = Math.ceil((Date.parse(a.lockedUntil) - Date.now()) / 60000);
    api.audit('login.failure', username, '账号已锁定');
    api.fail(423, 'ACCOUNT_LOCKED', '账号已锁定，请 ' + min + ' 分钟后再试');
  }
  if (!checkHash(password, a.passwordHash)) {
    a.failedLogins = (a.failedLogins || 0) + 1;
    if (a.failedLogins >= POLICY.maxFailedLogins) {
      a.failedLogins = 0;
      a.lockedUntil = new Date(Date.now() + POLICY.lockoutMinutes * 60000).toISOString();
      saveAccounts(list);
      api.audit('login.lockout', username, '连续 ' + POLICY.maxFailedLogins + ' 次口令错误', '锁定至 ' + a.lockedUntil);
      api.fail(423, 'ACCOUNT_LOCKED', '账号已锁定，请 ' + POLICY.lockoutMinutes + ' 分钟后再试');
    }
    saveAccounts(list);
    api.audit('login.failure', username, '口令错误', '第 ' + a.failedLogins + ' 次');
    api.fail(401, 'LOGIN_FAILED', '用户名或口令错误（再错 ' + (POLICY.maxFailedLogins - a.failedLogins) + ' 次将锁定账号）');
  }
  if (a.status !== 'active') {
    api.audit('login.failure', username, '账号已停用');
    api.fail(403, 'ACCOUNT_DISABLED', '账号已停用，请联系系统管理员');
  }
  a.failedLogins = 0; a.lockedUntil = null; a.lastLoginAt = api.isoNow();
  saveAccounts(list);
  if (ctx.sid) sessions.delete(ctx.sid);
  const sid = crypto.randomBytes(32).toString('hex');
  sessions.set(sid, { username, lastSeen: Date.now() });
  setCookie(ctx, sid);
  api.audit('login.success', username, '登录成功');
  return { ok: true, user: toUser(a) };
}, { auth: false });

api.route('GET', '/api/auth/me', (ctx) => {
  const a = ctx.user && findAccount(loadAccounts(), ctx.user.username);
  return { user: a ? toUser(a) : null };
}, { auth: false });

api.route('POST', '/api/auth/logout', (ctx) => {
  if (ctx.sid) { sessions.delete(ctx.sid); api.audit('logout', ctx.user.username, '退出登录'); }
  setCookie(ctx, null);
  return { ok: true };
}, { auth: false });

api.route('POST', '/api/auth/challenge', (ctx) => {
  const now = Date.now();
  const list = (nonces.get(ctx.user.username) || []).filter(n => now - n.at <= NONCE_SEC * 1000);
  const nonce = String(crypto.randomInt(100000, 1000000));
  list.push({ nonce, at: now });
  nonces.set(ctx.user.username, list);
  return { nonce, expiresInSec: NONCE_SEC };
});

api.route('POST', '/api/auth/password', (ctx) => {
  const oldPassword = String(ctx.body.oldPassword || ''), newPassword = String(ctx.body.newPassword || '');
  const list = loadAccounts();
  const a = findAccount(list, ctx.user.username);
  if (!checkHash(oldPassword, a.passwordHash)) api.fail(400, 'BAD_REQUEST', '原口令不正确');
  const problem = policyProblem(newPassword);
  if (problem) api.fail(400, 'BAD_REQUEST', '新' + problem);
  if (newPassword === oldPassword) api.fail(400, 'BAD_REQUEST', '新口令不能与原口令相同');
  a.passwordHash = hashPassword(newPassword);
  a.mustChangePassword = false;
  a.passwordChangedAt = api.isoNow();
  saveAccounts(list);
  api.audit('password.change', a.username, '修改口令');
  return { ok: true, user: toUser(a) };
});

// ---- routes: per-user state ----
function statePath(username) { return 'users/' + username + '/state.json'; }
function isObj(v) { return v !== null && typeof v === 'object' && !Array.isArray(v); }
function deepMerge(target, src) {
  for (const k of Object.keys(src)) {
    if (k === '__proto__' || k === 'constructor' || k === 'prototype') continue;
    if (isObj(src[k]) && isObj(target[k])) deepMerge(target[k], src[k]);
    else target[k] = src[k];
  }
  return target;
}
api.route('GET', '/api/state', (ctx) => api.readData(statePath(ctx.user.username), {}));
api.route('PUT', '/api/state', (ctx) => {
  if (!isObj(ctx.body)) api.fail(400, 'BAD_REQUEST', '状态必须是一个 JSON 对象');
  const state = deepMerge(api.readData(statePath(ctx.user.username), {}), ctx.body);
  api.writeData(statePath(ctx.user.username), state);
  return state;
}, { perm: 'state.write' });

// ---- routes: learning content ----
api.route('GET', '/api/content', () => {
  const out = {};
  for (const k of CONTENT_KEYS) {
    try { const c = api.content(k); if (c != null) out[k] = c; }
    catch (e) { console.error('content/' + k + '.json: ' + e.message); }
  }
  return out;
}, { perm: 'content.read' });

// ---- routes: user administration ----
function accountOr404(list, username) {
  const a = findAccount(list, username);
  if (!a) api.fail(404, 'NOT_FOUND', '用户不存在：' + username);
  return a;
}
api.route('GET', '/api/users', () => ({
  users: loadAccounts().map(a => ({ username: a.username, fullName: a.fullName, role: a.role,
    department: a.department || '', status: a.status, lastLoginAt: a.lastLoginAt || null,
    isDemo: !!a.isDemo, mustChangePassword: !!a.mustChangePassword })),
}), { perm: 'user.manage' });

api.route('POST', '/api/users', (ctx) => {
  const b = ctx.body;
  const username = String(b.username || '').trim();
  if (badUsername(username)) api.fail(400, 'BAD_REQUEST', '用户名须为 3-32 位字母、数字或 . _ -（不能以 . 结尾）');
  if (!ROLES[b.role]) api.fail(400, 'BAD_REQUEST', '角色无效');
  const list = loadAccounts();
  if (list.some(a => a.username.toLowerCase() === username.toLowerCase())) api.fail(409, 'CONFLICT', '用户名已存在：' + username);
  let password = String(b.password || ''), temp = null;
  if (!password) password = temp = tempPassword();
  else { const problem = policyProblem(password); if (problem) api.fail(400, 'BAD_REQUEST', problem); }
  list.push({ username, fullName: String(b.fullName || '').trim() || username, role: b.role,
    department: String(b.department || '').trim(), status: 'active', isDemo: false,
    passwordHash: hashPassword(password), mustChangePassword: true, failedLogins: 0, lockedUntil: null,
    lastLoginAt: null, createdAt: api.isoNow(), createdBy: ctx.user.username });
  saveAccounts(list);
  api.audit('user.create', ctx.user.username, '创建用户 ' + username, '角色 ' + b.role + (temp ? '，签发临时口令' : ''));
  return temp ? { ok: true, username, tempPassword: temp } : { ok: true, username };
}, { perm: 'user.manage' });

api.route('POST', '/api/users/:u/reset-password', (ctx) => {
  const list = loadAccounts();
  const a = accountOr404(list, ctx.params.u);
  const temp = tempPassword();
  a.passwordHash = hashPassword(temp);
  a.mustChangePassword = true; a.failedLogins = 0; a.lockedUntil = null;
  saveAccounts(list);
  api.audit('user.reset', ctx.user.username, '重置口令 ' + a.username, '签发临时口令');
  return { ok: true, tempPassword: temp };
}, { perm: 'user.manage' });

api.route('PUT', '/api/users/:u/status', (ctx) => {
  const status = ctx.body.status;
  if (status !== 'active' && status !== 'disabled') api.fail(400, 'BAD_REQUEST', '状态只能是 active 或 disabled');
  if (ctx.params.u === ctx.user.username && status === 'disabled') api.fail(400, 'BAD_REQUEST', '不能停用自己的账号');
  const list = loadAccounts();
  const a = accountOr404(list, ctx.params.u);
  a.status = status;
  if (status === 'active') { a.failedLogins = 0; a.lockedUntil = null; }
  saveAccounts(list);
  api.audit('user.status', ctx.user.username, (status === 'active' ? '启用' : '停用') + '账号 ' + a.username);
  return { ok: true };
}, { perm: 'user.manage' });

api.route('DELETE', '/api/users/:u', (ctx) => {
  if (ctx.params.u === ctx.user.username) api.fail(400, 'BAD_REQUEST', '不能删除自己的账号');
  const list = loadAccounts();
  const a = accountOr404(list, ctx.params.u);
  saveAccounts(list.filter(x => x !== a));
  fs.rmSync(path.join(DATA, 'users', a.username), { recursive: true, force: true });
  api.audit('user.delete', ctx.user.username, '删除账号 ' + a.username);
  return { ok: true };
}, { perm: 'user.manage' });

// ---- routes: security log ----
api.route('GET', '/api/audit', (ctx) => {
  const limit = Math.min(Math.max(parseInt(ctx.query.limit, 10) || 100, 1), 1000);
  const entries = [];
  const lines = logLines();
  for (let i = lines.length - 1; i >= 0 && entries.length < limit; i--) {
    try { const e = JSON.parse(lines[i]); entries.push({ at: e.at, event: e.event, username: e.username, reason: e.reason, note: e.note }); }
    catch (err) { /* a broken line is reported by the chain check */ }
  }
  return { chain: api.verifyChain(), entries };
}, { perm: 'audit.read' });

// ---- first start: data folder, audit key, demo accounts ----
fs.mkdirSync(DATA, { recursive: true });
const KEY_FILE = path.join(DATA, 'audit.key');
if (!fs.existsSync(KEY_FILE)) fs.writeFileSync(KEY_FILE, crypto.randomBytes(32).toString('hex'), 'utf8');
auditKey = fs.readFileSync(KEY_FILE, 'utf8').trim();
{
  const lines = logLines();
  try { lastHmac = lines.length ? JSON.parse(lines[lines.length - 1]).hmac || '' : ''; } catch (e) { lastHmac = ''; }
}
if (!fs.existsSync(dataPath('accounts.json'))) {
  const now = api.isoNow();
  saveAccounts(DEMO_USERS.map(([username, fullName, role, department]) => ({
    username, fullName, role, department, status: 'active', isDemo: true,
    passwordHash: hashPassword(DEMO_PASSWORD), mustChangePassword: false,
    failedLogins: 0, lockedUntil: null, lastLoginAt: null, createdAt: now, createdBy: 'system',
  })));
  api.audit('system.init', 'system', '首次启动', '创建 ' + DEMO_USERS.length + ' 个演示账号');
}

module.exports = api;

// ---- plug-in modules ----
for (const name of ['records', 'subjects', 'documents']) {
  const file = path.join(__dirname, name + '.js');
  if (!fs.existsSync(file)) continue;
  try { require(file)(api); }
  catch (e) { console.error('module ' + name + '.js failed to load: ' + (e && e.stack || e)); }
}

if (require.main === module) {
  const server = http.createServer(handle);
  server.on('error', (e) => { console.error('PriteTor stand-in: ' + e.message); process.exit(1); });
  server.listen(PORT, '127.0.0.1', () =>
    console.log('PriteTor stand-in listening on http://127.0.0.1:' + PORT + ' (data: ' + DATA + ')'));
}
