// Stand-in for the product's tray tool scripts\selfcheck.js (托盘菜单「自检内容与服务」); not the real tool.
// Checks the content files, the data files, the security log's HMAC chain and GET /api/health.
// Node's own modules only. It does not require src/server.js, whose loading writes into the data folder;
// the log's chain is checked by src/chain.js, which server.js uses too.
'use strict';
const fs = require('fs');
const path = require('path');
const http = require('http');
const chain = require('../src/chain');

const ROOT = path.resolve(__dirname, '..');
const DATA = path.resolve(process.env.CRA_DATA || path.join(ROOT, 'data'));
const CONTENT = path.join(ROOT, 'content');
const PORT = Number(process.env.CRA_PORT) || 8816;

let failed = 0, total = 0;
function report(ok, name, detail) {
  total++; if (!ok) failed++;
  console.log((ok ? '[PASS] ' : '[FAIL] ') + name + (detail ? '：' + detail : ''));
}
const readJson = file => JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, ''));

// 1. content: each file parses and holds the list the views read (null key = the file itself is the list)
const LISTS = {
  concepts: 'roleCards', lifecycle: 'phases', 'cra-tasks': 'tasks', 'crc-tasks': 'tasks',
  checklists: 'checklists', workflows: 'workflows', quiz: 'questions', cases: 'cases', glossary: 'terms',
  templates: 'templates', regulations: 'cards', forms: 'forms', essential: null,
};
const extra = fs.existsSync(CONTENT) ? fs.readdirSync(CONTENT).filter(f => f.endsWith('.json')).map(f => f.slice(0, -5)) : [];
for (const name of Object.keys(LISTS).concat(extra.filter(n => !(n in LISTS)))) {
  const label = '内容 ' + name + '.json';
  try {
    const obj = readJson(path.join(CONTENT, name + '.json'));
    if (!(name in LISTS)) { report(true, label, '可解析'); continue; }
    const key = LISTS[name], list = key ? obj && obj[key] : obj, what = key || '(列表)';
    if (!Array.isArray(list) || !list.length) report(false, label, '缺少列表 ' + what + ' 或为空');
    else if (name === 'workflows' && list.length !== 8) report(false, label, 'workflows 应为 8 个，实际 ' + list.length);
    else report(true, label, what + ' ' + list.length + ' 项');
  } catch (e) {
    report(false, label, e.code === 'ENOENT' ? '文件不存在' : '无法解析：' + e.message);
  }
}

// 2. data files: every .json under the data folder parses
if (!fs.existsSync(DATA)) report(false, '数据文件', '数据文件夹不存在：' + DATA);
else {
  const files = [];
  (function walk(dir) {
    for (const ent of fs.readdirSync(dir, { withFileTypes: true })) {
      const p = path.join(dir, ent.name);
      if (ent.isDirectory()) walk(p); else if (ent.isFile() && ent.name.endsWith('.json')) files.push(p);
    }
  })(DATA);
  let bad = 0;
  for (const f of files) {
    try { readJson(f); } catch (e) { bad++; report(false, '数据文件 ' + path.relative(DATA, f), '无法解析：' + e.message); }
  }
  if (!bad) report(true, '数据文件', files.length + ' 个 JSON 文件均可解析（' + DATA + '）');
}

// 3. security log: HMAC chain as server.js writes it (prev = previous hmac, '' first; key = DATA/audit.key)
(function () {
  const name = '安全日志链', LOG = path.join(DATA, 'security.log'), KEY = path.join(DATA, 'audit.key');
  const lines = fs.existsSync(LOG) ? fs.readFileSync(LOG, 'utf8').split('\n').filter(l => l.trim()) : [];
  if (!lines.length) return report(true, name, '暂无日志条目');
  if (!fs.existsSync(KEY)) return report(false, name, '缺少密钥文件 audit.key，无法校验 ' + lines.length + ' 条');
  const r = chain.verify(lines, fs.readFileSync(KEY, 'utf8').trim());
  report(r.ok, name, r.ok ? lines.length + ' 条，链完整' : r.error);
})();

// 4. service: GET /api/health answers {app: "PriteTor"}
const url = 'http://127.0.0.1:' + PORT + '/api/health';
const req = http.get(url, { timeout: 3000 }, res => {
  let body = '';
  res.setEncoding('utf8');
  res.on('data', c => { body += c; });
  res.on('end', () => {
    let app;
    try { app = JSON.parse(body).app; } catch (e) { /* reported below */ }
    if (res.statusCode === 200 && app === 'PriteTor') done(true, url + ' 应答正常');
    else done(false, url + ' 应答异常（HTTP ' + res.statusCode + '，app=' + app + '）');
  });
});
req.on('timeout', () => req.destroy(new Error('超时 (timeout)')));
req.on('error', e => done(false, '无法连接 ' + url + '（' + (e.code || e.message) + '）服务可能未启动'));

let finished = false;
function done(ok, detail) {
  if (finished) return; finished = true;
  report(ok, '服务', detail);
  console.log(failed ? '共 ' + total + ' 项检查，' + failed + ' 项失败 (FAILED)' : '共 ' + total + ' 项检查，全部通过 (all passed)');
  process.exitCode = failed ? 1 : 0;
}
