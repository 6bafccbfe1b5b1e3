// Part of the stand-in for the PriteTor back end: study documents (ICH E6(R2) section 8 essential documents).
'use strict';

const FILE = 'documents.json';
const NEXT = { draft: ['review'], review: ['approved', 'draft'], approved: ['superseded', 'archived'], superseded: ['archived'], archived: [] };
const ACTION = { review: '提交审核', approved: '批准', draft: '退回修改', superseded: '被替代', archived: '归档' };
const STATE_CN = { draft: '草稿', review: '待审', approved: '已批准', superseded: '已被替代', archived: '已归档' };

// Demo set: a mix of ready, unapproved, overdue and missing entries for the gap scan.
const DEMO = [
  { key: 'ib', title: '研究者手册 第 3 版', category: '8.2.1', owner: 'demo_cra', by: 'demo_cra', due: 300, location: 'ISF 第 1 册', age: 60,
    steps: [['review', 'demo_cra', ''], ['approved', 'demo_qa', '内容与申办方终版一致']] },
  { key: 'prot1', title: '试验方案 1.0 版', category: '8.2.2', owner: 'demo_pi', by: 'demo_crc', due: 200, location: 'ISF 第 1 册', age: 90,
    steps: [['review', 'demo_crc', ''], ['approved', 'demo_pi', ''], ['superseded', 'demo_pi', '方案修正案 2.0 版已生效']] },
  { key: 'prot2', title: '试验方案 2.0 版（修正案）', category: '8.2.2', owner: 'demo_pi', by: 'demo_crc', due: 330, location: 'ISF 第 1 册', age: 20,
    steps: [['review', 'demo_crc', ''], ['draft', 'demo_qa', '修订页码缺失，请补齐'], ['review', 'demo_crc', '已补齐页码'], ['approved', 'demo_qa', '']] },
  { key: 'icf', title: '知情同意书 2.0 版', category: '8.2.3', owner: 'demo_crc', by: 'demo_crc', due: 330, location: 'ISF 第 2 册', age: 10,
    steps: [['review', 'demo_crc', '随方案修正案更新']] },
  { key: 'ec', title: '伦理委员会批件（方案 2.0 版）', category: '8.2.7', owner: 'demo_crc', by: 'demo_crc', due: -15, location: 'ISF 第 1 册', age: 400,
    steps: [['review', 'demo_crc', ''], ['approved', 'demo_pi', '']] },
  { key: 'mvr', title: '第 3 次监查访视报告', category: '8.3.10', owner: 'demo_cra', by: 'demo_cra', due: 30, location: 'eTMF 监查文件夹', age: 3, steps: [] },
  { key: 'scr', title: '受试者筛选表', category: '8.3.20', owner: 'demo_crc', by: 'demo_crc', due: 90, location: 'ISF 第 3 册', age: 45,
    steps: [['review', 'demo_crc', ''], ['approved', 'demo_cra', '']] }
];

const pad = n => (n < 10 ? '0' : '') + n;
const localDate = d => d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate());
const daysFrom = days => new Date(Date.now() + days * 86400000);

module.exports = function (api) {
  const essential = () => api.content('essential') || [];
  const load = () => api.readData(FILE, { documents: [] });
  const save = db => api.writeData(FILE, db);
  const nextId = db => 'DOC-' + String(db.documents.reduce((m, d) => Math.max(m, parseInt(String(d.id).slice(4), 10) || 0), 0) + 1).padStart(3, '0');
  const find = (db, id) => db.documents.find(d => d.id === id) || api.fail(404, 'NOT_FOUND', '文档不存在：' + id);
  const overdue = d => !!d.reviewDueDate && d.reviewDueDate < localDate(new Date()) && d.status !== 'superseded' && d.status !== 'archived';
  const summary = d => ({ id: d.id, title: d.title, category: d.category, phase: d.phase, status: d.status, version: d.version,
    owner: d.owner, reviewDueDate: d.reviewDueDate, overdue: overdue(d), effectiveDate: d.effectiveDate, location: d.location, createdBy: d.createdBy, isDemo: !!d.isDemo });
  const full = d => Object.assign(summary(d), { createdAt: d.createdAt, allowedNext: NEXT[d.status] || [], versions: d.versions });

  function make(db, f, by, at) {
    const e = essential().find(x => x.category === f.category);
    const d = { id: nextId(db), title: f.title, category: e.category, phase: e.phase, status: 'draft', version: '0.1', owner: f.owner || by,
      reviewDueDate: f.reviewDueDate || '', effectiveDate: '', location: f.location || '', createdBy: by, createdAt: at,
      versions: [{ version: '0.1', at, action: '建档', by, from: '', to: 'draft', comment: '' }] };
    db.documents.push(d);
    return d;
  }
  // Applies one move (already checked); approval raises the major number, a return to draft the minor one.
  function move(d, to, by, comment, at) {
    const [maj, min] = String(d.version).split('.').map(Number), from = d.status;
    if (to === 'approved') { d.version = (maj + 1) + '.0'; d.effectiveDate = localDate(new Date(at)); }
    if (to === 'draft') d.version = maj + '.' + (min + 1);
    d.status = to;
    d.versions.push({ version: d.version, at, action: ACTION[to], by, from, to, comment: comment || '' });
  }
  function seed(db) {
    let added = 0;
    for (const s of DEMO) {
      if (db.documents.some(d => d.demoKey === s.key)) continue;
      const t0 = Date.now() - s.age * 86400000;
      const d = make(db, { title: s.title, category: s.category, owner: s.owner, reviewDueDate: localDate(daysFrom(s.due)), location: s.location }, s.by, new Date(t0).toISOString());
      d.isDemo = true; d.demoKey = s.key;
      s.steps.forEach(([to, by, c], i) => move(d, to, by, c, new Date(t0 + (i + 1) * (s.age * 86400000) / (s.steps.length + 1)).toISOString()));
      added++;
    }
    return added;
  }

  if (api.readData(FILE, null) === null) { const db = { documents: [] }; seed(db); save(db); }

  api.route('GET', '/api/documents', () => ({ documents: load().documents.map(summary), essential: essential() }), { perm: 'document.read' });

  api.route('GET', '/api/documents/gaps', () => {
    const docs = load().documents;
    const rows = essential().map(e => {
      const mine = docs.filter(d => d.category === e.category);
      // an archived document still counts as approved when it was archived straight from approved
      const approved = mine.filter(d => d.status === 'approved' || (d.status === 'archived' && d.versions[d.versions.length - 1].from === 'approved')).length;
      return { phase: e.phase, category: e.category, name: e.name, present: mine.length, approved, status: !mine.length ? 'missing' : !approved ? 'unapproved' : 'ok' };
    });
    const n = s => rows.filter(r => r.status === s).length;
    return { rows, total: rows.length, ok: n('ok'), missing: n('missing'), unapproved: n('unapproved'), readiness: rows.length ? Math.round(n('ok') * 100 / rows.length) : 0 };
  }, { perm: 'document.read' });

  api.route('POST', '/api/documents/seed-demo', ctx => {
    const db = load(), added = seed(db);
    save(db);
    return { added };
  }, { perm: 'document.admin' });

  api.route('GET', '/api/documents/:id', ctx => full(find(load(), ctx.params.id)), { perm: 'document.read' });

  api.route('POST', '/api/documents', ctx => {
    const b = ctx.body || {}, str = v => (typeof v === 'string' ? v.trim() : '');
    const title = str(b.title), category = str(b.category), due = str(b.reviewDueDate);
    if (!title) api.fail(400, 'BAD_REQUEST', '文档名称不能为空');
    if (title.length > 200) api.fail(400, 'BAD_REQUEST', '文档名称过长（最多 200 字）');
    if (!essential().some(e => e.category === category)) api.fail(400, 'BAD_REQUEST', '文件类别不在 ICH E6(R2) 必需文件清单中：' + (category || '（空）'));
    if (due && (!/^\d{4}-\d\d-\d\d$/.test(due) || isNaN(Date.parse(due)) || new Date(due).toISOString().slice(0, 10) !== due))
      api.fail(400, 'BAD_REQUEST', '复核到期日格式应为 yyyy-MM-dd');
    const db = load(), d = make(db, { title, category, owner: str(b.owner), reviewDueDate: due, location: str(b.location) }, ctx.user.username, api.isoNow());
    save(db);
    return full(d);
  }, { perm: 'document.write' });

  api.route('POST', '/api/documents/:id/transition', ctx => {
    const b = ctx.body || {}, to = typeof b.to === 'string' ? b.to : '', comment = typeof b.comment === 'string' ? b.comment.trim() : '';
    const db = load(), d = find(db, ctx.params.id);
    if (!(NEXT[d.status] || []).includes(to))
      api.fail(409, 'CONFLICT', '不允许从「' + STATE_CN[d.status] + '」流转到「' + (STATE_CN[to] || to || '（空）') + '」');
    if (to === 'approved' && d.createdBy === ctx.user.username) api.fail(403, 'FORBIDDEN', '职责分离：批准人不能是建档人（' + d.createdBy + '）');
    if ((to === 'draft' || to === 'superseded') && [...comment].length < 3) api.fail(400, 'BAD_REQUEST', '退回或替代必须填写理由（至少 3 个字）');
    move(d, to, ctx.user.username, comment, api.isoNow());
    save(db);
    return full(d);
  }, { perm: 'document.write' });
};
