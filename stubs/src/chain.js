// Part of the stand-in for the PriteTor back end: the security log's HMAC chain, shared by
// server.js and the self-check tool (scripts/selfcheck.js). Loading it has no side effects.
'use strict';
const crypto = require('crypto');

// hmac = HMAC-SHA256(key, the entry's fields with prev, the previous entry's hmac ('' first))
function entryHmac(key, e) {
  const { at, event, username, reason, note, prev } = e;
  return crypto.createHmac('sha256', key).update(JSON.stringify({ at, event, username, reason, note, prev })).digest('hex');
}

// {ok, count, error}: error names the first entry that does not parse, link or match.
function verify(lines, key) {
  let prev = '';
  for (let i = 0; i < lines.length; i++) {
    let e;
    try { e = JSON.parse(lines[i]); } catch (err) { return { ok: false, count: lines.length, error: '第 ' + (i + 1) + ' 条无法解析' }; }
    if (e.prev !== prev) return { ok: false, count: lines.length, error: '第 ' + (i + 1) + ' 条的前序链接不符（有记录被删改或插入）' };
    if (e.hmac !== entryHmac(key, e)) return { ok: false, count: lines.length, error: '第 ' + (i + 1) + ' 条内容被篡改（HMAC 不符）' };
    prev = e.hmac;
  }
  return { ok: true, count: lines.length, error: null };
}

module.exports = { entryHmac, verify };
