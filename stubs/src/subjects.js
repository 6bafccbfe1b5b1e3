// Part of the stand-in for the PriteTor back end: subjects (registry, visits, eCRF logic check, calendar, funnel).
'use strict';
const crypto = require('crypto');

const FILE = 'subjects.json';
const STATUSES = ['screened', 'enrolled', 'ongoing', 'completed', 'withdrawn', 'screen_failed'];
const VISIT_STATUSES = ['planned', 'done', 'missed', 'cancelled'];

const pad = (n) => String(n).padStart(2, '0');
function dateOf(offsetDays) { // local date + offset, as YYYY-MM-DD
  const d = new Date(); d.setDate(d.getDate() + (offsetDays || 0));
  return d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate());
}
const today = () => dateOf(0);
function isDate(s) {
  if (!/^\d{4}-\d{2}-\d{2}$/.test(s)) return false;
  const d = new Date(s + 'T00:00:00Z');
  return !isNaN(d) && d.toISOString().slice(0, 10) === s;
}
const daysBetween = (from, to) => Math.round((Date.parse(to + 'T00:00:00Z') - Date.parse(from + 'T00:00:00Z')) / 86400000);
const str = (v) => (v === undefined || v === null ? '' : String(v)).trim();
const newId = (p) => p + crypto.randomBytes(5).toString('hex');

module.exports = function (api) {
  const load = () => api.readData(FILE, null) || [];
  const save = (list) => api.writeData(FILE, list);
  const forms = () => (api.content('forms') || {}).forms || [];

  function find(list, key) {
    const s = list.find((x) => x.id === key || x.subjectNo === key);
    if (!s) api.fail(404, 'NOT_FOUND', '未找到受试者 ' + key);
    return s;
  }
  function findVisit(s, vid) {
    const v = (s.visits || []).find((x) => x.id === vid);
    if (!v) api.fail(404, 'NOT_FOUND', '未找到访视 ' + vid);
    return v;
  }
  const sortVisits = (s) => { s.visits.sort((a, b) => (a.plannedDate || '').localeCompare(b.plannedDate || '')); return s; };

  function summary(s) {
    const visits = s.visits || [];
    const next = visits.filter((v) => v.status === 'planned').sort((a, b) => a.plannedDate.localeCompare(b.plannedDate))[0];
    return { id: s.id, subjectNo: s.subjectNo, site: s.site, status: s.status, consentDate: s.consentDate || '',
      enrolledDate: s.enrolledDate || '', visitsDone: visits.filter((v) => v.status === 'done').length,
      visitCount: visits.length, nextVisit: next ? { name: next.name, plannedDate: next.plannedDate } : null, note: s.note || '' };
  }

  function stats(list) {
    const n = (st) => list.filter((s) => s.status === st).length;
    const pct = (a, b) => (b > 0 ? (a * 100 / b) : 0).toFixed(1);
    // Each stage keeps only subjects that passed the stages above it, so the funnel always narrows.
    const stages = [
      ['筛选（已登记）', () => true],
      ['签署知情同意', (s) => !!s.consentDate],
      ['入组', (s) => !!s.enrolledDate && s.status !== 'screened' && s.status !== 'screen_failed'],
      ['进入随访', (s) => s.status === 'ongoing' || s.status === 'completed' || (s.visits || []).some((v) => v.status === 'done' && v.actualDate > s.enrolledDate)],
      ['完成', (s) => s.status === 'completed']
    ];
    let rest = list; const funnel = [];
    for (const [stage, ok] of stages) { rest = rest.filter(ok); funnel.push({ stage, count: rest.length }); }
    const months = {};
    for (const s of list) { const m = (s.screenDate || '').slice(0, 7); if (m) months[m] = (months[m] || 0) + 1; }
    const screened = list.length, consented = funnel[1].count;
    return { screened, enrolled: funnel[2].count, ongoing: n('ongoing'), completed: n('completed'), withdrawn: n('withdrawn'),
      screenFailed: n('screen_failed'), screenFailureRate: pct(n('screen_failed'), screened), consentRate: pct(consented, screened),
      funnel, byMonth: Object.keys(months).sort().map((month) => ({ month, count: months[month] })) };
  }

  // Planned visits due within `days` days, and every overdue one.
  function upcoming(list, days) {
    const t = today(), out = [];
    for (const s of list) {
      for (const v of s.visits || []) {
        if (v.status !== 'planned' || !isDate(v.plannedDate)) continue;
        const d = daysBetween(t, v.plannedDate);
        if (d > days) continue;
        out.push({ plannedDate: v.plannedDate, days: d, subjectNo: s.subjectNo, site: s.site, visit: v.name,
          visitType: v.visitType || '现场访视', overdue: d < 0, window: v.window || '', subjectId: s.id, visitId: v.id });
      }
    }
    return out.sort((a, b) => a.plannedDate.localeCompare(b.plannedDate) || a.subjectNo.localeCompare(b.subjectNo));
  }
  const daysParam = (q, dflt) => { const d = parseInt(q.days, 10); return isNaN(d) ? dflt : Math.max(0, Math.min(d, 366)); };

  // eCRF logic check: every problem is collected; nothing is stored unless the list is empty.
  function checkForm(form, data) {
    const errs = [], clean = {};
    const empty = (v) => v === undefined || v === null || str(v) === '';
    for (const f of form.fields) {
      const v = data[f.key], label = '「' + f.label + '」';
      if (empty(v)) { if (f.required) errs.push(label + '为必填项'); continue; }
      if (typeof v === 'object') { errs.push(label + '格式不正确'); continue; }
      if (f.type === 'number') {
        const num = typeof v === 'number' ? v : (/^[-+]?\d+(\.\d+)?$/.test(str(v)) ? Number(str(v)) : NaN);
        if (!isFinite(num)) { errs.push(label + '应为数字（收到“' + str(v) + '”）'); continue; }
        if ((f.min !== undefined && num < f.min) || (f.max !== undefined && num > f.max)) {
          errs.push(label + '超出范围 ' + f.min + '–' + f.max + '（收到 ' + num + '）'); continue;
        }
        clean[f.key] = num;
      } else if (f.type === 'select') {
        if (!(f.options || []).includes(str(v))) { errs.push(label + '的取值“' + str(v) + '”不在选项中'); continue; }
        clean[f.key] = str(v);
      } else {
        if (f.maxLength && str(v).length > f.maxLength) { errs.push(label + '超过 ' + f.maxLength + ' 字'); continue; }
        clean[f.key] = str(v);
      }
    }
    const label = (k) => (form.fields.find((f) => f.key === k) || { label: k }).label;
    const cmp = { '<': (a, b) => a < b, '<=': (a, b) => a <= b, '>': (a, b) => a > b, '>=': (a, b) => a >= b };
    for (const c of form.checks || []) {
      const a = clean[c.left], b = clean[c.right];
      if (typeof a === 'number' && typeof b === 'number' && !cmp[c.op](a, b))
        errs.push(c.message + '（' + label(c.left) + ' ' + a + '，' + label(c.right) + ' ' + b + '）');
    }
    return { errs, clean };
  }

  // ---- demo data: dates relative to today; a few planned visits are already overdue ----
  function demoSubjects() {
    const vit = (sbp, dbp, hr) => ({ sbp, dbp, hr, temp: 36.6, ae: '否' });
    const dos = (d, r) => ({ dispensed: d, returned: r, adherence: '良好（≥80%）' });
    // [no, site, status, screen, consent, enrolled, cohort, note, reason, visits [name, offset, status, formId, data, type]]
    const rows = [
      ['1001', '演示中心 A', 'ongoing', -150, -148, -140, 'A 组', '', '', [['V1 基线访视', -140, 'done', 'vitals', vit(128, 82, 74)], ['V2 第 2 次访视', -110, 'done', 'dosing', dos(60, 4)], ['V3 第 3 次访视', -80, 'done', 'vitals', vit(124, 80, 70)], ['V4 第 4 次访视', -6, 'planned', 'dosing'], ['V5 第 5 次访视', 24, 'planned', 'vitals']]],
      ['1002', '演示中心 A', 'ongoing', -120, -119, -112, 'B 组', '', '', [['V1 基线访视', -112, 'done', 'vitals', vit(136, 88, 78)], ['V2 第 2 次访视', -2, 'planned', 'dosing'], ['V3 第 3 次访视', 12, 'planned', 'vitals']]],
      ['1003', '演示中心 A', 'enrolled', -20, -18, -3, 'A 组', '', '', [['V1 基线访视', 4, 'planned', 'vitals']]],
      ['1004', '演示中心 A', 'screened', -5, -5, null, '', '筛选检查结果待回', '', [['V0 筛选访视', 2, 'planned', 'vitals']]],
      ['1005', '演示中心 B', 'completed', -210, -208, -200, 'B 组', '已完成全部访视', '', [['V1 基线访视', -200, 'done', 'vitals', vit(118, 76, 66)], ['V2 第 2 次访视', -170, 'done', 'dosing', dos(60, 2)], ['V3 结束访视', -140, 'done', 'vitals', vit(120, 78, 68)]]],
      ['1006', '演示中心 B', 'withdrawn', -180, -178, -170, 'A 组', '', '受试者个人原因撤回知情同意', [['V1 基线访视', -170, 'done', 'vitals', vit(142, 90, 80)], ['V2 第 2 次访视', -140, 'cancelled', 'dosing']]],
      ['1007', '演示中心 B', 'screen_failed', -90, -90, null, '', '', '入选标准第 3 条不符合（ALT > 3×ULN）', []],
      ['1008', '演示中心 B', 'ongoing', -75, -74, -68, 'B 组', '', '', [['V1 基线访视', -68, 'done', 'vitals', vit(130, 84, 72)], ['V2 电话随访', -1, 'planned', 'vitals', null, '电话随访'], ['V3 第 3 次访视', 30, 'planned', 'dosing']]],
      ['1009', '演示中心 A', 'screened', -1, null, null, '', '待签署知情同意', '', []],
      ['1010', '演示中心 B', 'screen_failed', -45, -45, null, '', '', '排除标准第 5 条（近 3 个月参加过其他试验）', []],
      ['1011', '演示中心 B', 'ongoing', -40, -40, -33, 'A 组', '', '', [['V1 基线访视', -33, 'done', 'vitals', vit(122, 79, 71)], ['V2 第 2 次访视', 7, 'planned', 'dosing']]]
    ];
    const at = api.isoNow();
    return rows.map(([subjectNo, site, status, scr, con, enr, cohort, note, reason, visits]) => ({
      id: newId('s_'), subjectNo, site, protocol: 'DEMO-2026-001 v1.0', status, screenDate: dateOf(scr),
      consentDate: con === null ? '' : dateOf(con), enrolledDate: enr === null ? '' : dateOf(enr), cohort, note,
      withdrawalReason: reason, isDemo: true, createdAt: at, createdBy: 'system',
      visits: visits.map(([name, off, vs, formId, data, type]) => ({
        id: newId('v_'), name, plannedDate: dateOf(off), actualDate: vs === 'done' ? dateOf(off) : '', window: '±3 天',
        status: vs, formId: formId || '', data: data || null, by: vs === 'done' ? 'demo_crc' : '', visitType: type || '现场访视' }))
    }));
  }
  function seed(list) {
    const have = new Set(list.map((s) => s.subjectNo));
    const add = demoSubjects().filter((s) => !have.has(s.subjectNo));
    list.push(...add);
    return add.length;
  }
  if (api.readData(FILE, null) === null) { const list = []; seed(list); save(list); }

  // ---- routes (fixed paths before '/api/subjects/:id') ----
  const R = { perm: 'subject.read' }, W = { perm: 'subject.write' };

  api.route('GET', '/api/subjects', (ctx) => {
    const list = load();
    const status = str(ctx.query.status), q = str(ctx.query.search).toLowerCase();
    if (status && !STATUSES.includes(status)) api.fail(400, 'BAD_REQUEST', '未知的受试者状态：' + status);
    const shown = list.filter((s) => (!status || s.status === status) &&
      (!q || [s.subjectNo, s.site, s.cohort, s.note].some((x) => str(x).toLowerCase().includes(q))))
      .sort((a, b) => a.subjectNo.padStart(6, '0').localeCompare(b.subjectNo.padStart(6, '0')));
    return { subjects: shown.map(summary), stats: stats(list) };
  }, R);

  api.route('GET', '/api/subjects/upcoming', (ctx) => ({ visits: upcoming(load(), daysParam(ctx.query, 30)) }), R);

  api.route('GET', '/api/subjects/calendar.ics', (ctx) => {
    const esc = (s) => str(s).replace(/\\/g, '\\\\').replace(/;/g, '\\;').replace(/,/g, '\\,').replace(/\r?\n/g, '\\n');
    const fold = (line) => { // RFC 5545: at most 75 octets a line, continuation lines start with a space
      const out = []; let cur = '', len = 0;
      for (const ch of line) {
        const b = Buffer.byteLength(ch);
        if (len + b > 75) { out.push(cur); cur = ' '; len = 1; }
        cur += ch; len += b;
      }
      out.push(cur); return out.join('\r\n');
    };
    const ymd = (d) => d.replace(/-/g, '');
    const next = (d) => { const x = new Date(d + 'T00:00:00Z'); x.setUTCDate(x.getUTCDate() + 1); return x.toISOString().slice(0, 10); };
    const stamp = new Date().toISOString().replace(/[-:]/g, '').replace(/\.\d+/, '');
    const lines = ['BEGIN:VCALENDAR', 'VERSION:2.0', 'PRODID:-//PriteTor//Visit Calendar//ZH', 'CALSCALE:GREGORIAN', 'METHOD:PUBLISH', 'X-WR-CALNAME:受试者访视日历'];
    for (const v of upcoming(load(), daysParam(ctx.query, 90))) {
      lines.push('BEGIN:VEVENT', 'UID:' + v.visitId + '@pritetor', 'DTSTAMP:' + stamp,
        'DTSTART;VALUE=DATE:' + ymd(v.plannedDate), 'DTEND;VALUE=DATE:' + ymd(next(v.plannedDate)),
        'SUMMARY:' + esc((v.overdue ? '【已逾期】' : '') + '受试者 ' + v.subjectNo + ' · ' + v.visit),
        'DESCRIPTION:' + esc('中心：' + v.site + '\n类型：' + v.visitType + '\n窗口：' + (v.window || '—')),
        'LOCATION:' + esc(v.site), 'END:VEVENT');
    }
    lines.push('END:VCALENDAR');
    return api.text(lines.map(fold).join('\r\n') + '\r\n', 'text/calendar; charset=utf-8');
  }, R);

  api.route('GET', '/api/subjects/forms', () => ({ forms: forms() }), R);

  api.route('POST', '/api/subjects/seed-demo', (ctx) => {
    const list = load(), added = seed(list);
    save(list);
    return { added };
  }, { perm: 'subject.admin' });

  api.route('GET', '/api/subjects/:id', (ctx) => sortVisits(find(load(), ctx.params.id)), R);

  api.route('POST', '/api/subjects', (ctx) => {
    const b = ctx.body || {}, list = load();
    const subjectNo = str(b.subjectNo), site = str(b.site), consentDate = str(b.consentDate), status = str(b.status) || 'screened';
    if (!/^\d{3,6}$/.test(subjectNo)) api.fail(400, 'BAD_REQUEST', '受试者编号须为 3–6 位数字（不要填写姓名或身份证号）');
    if (list.some((s) => s.subjectNo === subjectNo)) api.fail(409, 'CONFLICT', '受试者编号 ' + subjectNo + ' 已存在');
    if (!site) api.fail(400, 'BAD_REQUEST', '中心不能为空');
    if (!['screened', 'enrolled', 'ongoing'].includes(status)) api.fail(400, 'BAD_REQUEST', '登记时的状态只能是筛选、已入组或随访中');
    if (consentDate && !isDate(consentDate)) api.fail(400, 'BAD_REQUEST', '知情同意日期格式应为 YYYY-MM-DD');
    if (consentDate > today()) api.fail(400, 'BAD_REQUEST', '知情同意日期不能晚于今天');
    const s = { id: newId('s_'), subjectNo, site, protocol: str(b.protocol), status, screenDate: today(), consentDate,
      enrolledDate: status === 'screened' ? '' : today(), cohort: str(b.cohort), note: str(b.note), withdrawalReason: '',
      isDemo: false, createdAt: api.isoNow(), createdBy: ctx.user.username, visits: [] };
    list.push(s); save(list);
    return s;
  }, W);

  api.route('PUT', '/api/subjects/:id', (ctx) => {
    const b = ctx.body || {}, list = load(), s = find(list, ctx.params.id);
    const status = str(b.status), reason = str(b.withdrawalReason);
    if (!STATUSES.includes(status)) api.fail(400, 'BAD_REQUEST', '未知的受试者状态：' + status);
    if ((status === 'withdrawn' || status === 'screen_failed') && reason.length < 3)
      api.fail(400, 'BAD_REQUEST', '退出或筛选失败必须写明原因（至少 3 个字）');
    s.status = status;
    if (['enrolled', 'ongoing', 'completed'].includes(status) && !s.enrolledDate) s.enrolledDate = today();
    if (reason) s.withdrawalReason = reason;
    s.updatedAt = api.isoNow(); s.updatedBy = ctx.user.username;
    save(list);
    return sortVisits(s);
  }, W);

  api.route('POST', '/api/subjects/:id/visits', (ctx) => {
    const b = ctx.body || {}, list = load(), s = find(list, ctx.params.id);
    const name = str(b.name), plannedDate = str(b.plannedDate), formId = str(b.formId);
    if (!name) api.fail(400, 'BAD_REQUEST', '访视名称不能为空');
    if (!isDate(plannedDate)) api.fail(400, 'BAD_REQUEST', '计划日期格式应为 YYYY-MM-DD');
    if (formId && !forms().some((f) => f.id === formId)) api.fail(400, 'BAD_REQUEST', '未知的 eCRF 表单：' + formId);
    const v = { id: newId('v_'), name, plannedDate, actualDate: '', window: str(b.window), status: 'planned', formId,
      data: null, by: '', visitType: str(b.visitType) || '现场访视', createdAt: api.isoNow(), createdBy: ctx.user.username };
    (s.visits = s.visits || []).push(v); save(list);
    return v;
  }, W);

  api.route('PUT', '/api/subjects/:id/visits/:vid', (ctx) => {
    const b = ctx.body || {}, list = load(), s = find(list, ctx.params.id), v = findVisit(s, ctx.params.vid);
    const status = str(b.status) || 'done';
    if (!VISIT_STATUSES.includes(status)) api.fail(400, 'BAD_REQUEST', '未知的访视状态：' + status);
    const data = b.data && typeof b.data === 'object' && !Array.isArray(b.data) ? b.data : null;
    if (b.data !== undefined && b.data !== null && !data) api.fail(400, 'BAD_REQUEST', 'eCRF 数据应为对象');
    if (status === 'done' && v.formId) {
      const form = forms().find((f) => f.id === v.formId);
      if (!form) api.fail(400, 'BAD_REQUEST', '未找到表单定义 ' + v.formId);
      const { errs, clean } = checkForm(form, data || {});
      if (errs.length) api.fail(400, 'BAD_REQUEST', '共 ' + errs.length + ' 处问题：' + errs.map((e, i) => (i + 1) + ') ' + e).join('；'));
      v.data = clean;
    } else if (data && Object.keys(data).length) api.fail(400, 'BAD_REQUEST', '该访视未绑定 eCRF 表单，或状态不是已完成，不能录入数据');
    const actual = str(b.actualDate);
    if (actual && (!isDate(actual) || actual > today())) api.fail(400, 'BAD_REQUEST', '实际日期格式应为 YYYY-MM-DD，且不能晚于今天');
    v.status = status;
    if (status === 'done') v.actualDate = actual || v.actualDate || today();
    v.by = ctx.user.username; v.updatedAt = api.isoNow();
    save(list);
    return v;
  }, W);

  api.route('DELETE', '/api/subjects/:id/visits/:vid', (ctx) => {
    const list = load(), s = find(list, ctx.params.id), v = findVisit(s, ctx.params.vid);
    s.visits = s.visits.filter((x) => x !== v); save(list);
    return { ok: true };
  }, W);
};
