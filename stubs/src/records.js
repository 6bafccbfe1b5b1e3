// Part of the stand-in for the PriteTor back end: workflow records (steps, signatures, versions) and the exports.
'use strict';
const crypto = require('crypto');

module.exports = function (api) {
  const FILE = 'records.json';
  const ROLE = { cra: 'CRA', crc: 'CRC', pi: '主要研究者', qa: 'QA', admin: '系统管理员' };
  const wfs = () => (api.content('workflows') || {}).workflows || [];
  const wfOf = code => wfs().find(w => w.code === code);
  const str = v => (v == null ? '' : String(v).trim());
  const pad = n => String(n).padStart(2, '0');
  const ymd = d => `${d.getFullYear()}-${pad(d.getMonth() + 1)}-${pad(d.getDate())}`;
  const ymdhm = d => `${ymd(d)} ${pad(d.getHours())}:${pad(d.getMinutes())}`;
  const sha256 = s => crypto.createHash('sha256').update(s, 'utf8').digest('hex');
  const clone = o => JSON.parse(JSON.stringify(o));
  const short = label => String(label || '').replace(/（[^）]*）$/, '');
  const roleText = r => ROLE[r] || r;

  // 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm' in local time; null when malformed or not a real date.
  function parseLocal(s, withTime) {
    const m = (withTime ? /^(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2})$/ : /^(\d{4})-(\d{2})-(\d{2})$/).exec(s);
    if (!m) return null;
    const [y, mo, d, h = 0, mi = 0] = m.slice(1).map(Number);
    const t = new Date(y, mo - 1, d, h, mi);
    return t.getMonth() === mo - 1 && t.getDate() === d && t.getHours() === h && t.getMinutes() === mi ? t : null;
  }

  // Checks input against field definitions (creation fields or a step form). Keys ending in
  // 'Date' must be yyyy-MM-dd, keys ending in 'At' yyyy-MM-dd HH:mm. Only defined keys are kept.
  function collect(fields, input) {
    const out = {}, errs = [];
    input = input && typeof input === 'object' ? input : {};
    for (const f of fields || []) {
      const v = str(input[f.key]), name = `「${short(f.label)}」`;
      out[f.key] = v;
      if (!v) { if (f.required) errs.push(name + '为必填项'); continue; }
      if (f.type === 'select' && Array.isArray(f.options) && !f.options.includes(v)) errs.push(name + '须从选项中选择');
      else if (/At$/.test(f.key) && !parseLocal(v, true)) errs.push(name + '格式应为 yyyy-MM-dd HH:mm');
      else if (/Date$/.test(f.key) && !parseLocal(v, false)) errs.push(name + '格式应为 yyyy-MM-dd');
    }
    if (errs.length) api.fail(400, 'BAD_REQUEST', errs.join('；'));
    return out;
  }

  // ---------- storage ----------
  function load() {
    let db = api.readData(FILE, null);
    if (!db) { db = { seq: {}, records: [], versions: {} }; seed(db); save(db); }
    db.seq = db.seq || {}; db.records = db.records || []; db.versions = db.versions || {};
    return db;
  }
  const save = db => api.writeData(FILE, db);
  function find(db, key) {
    const rec = db.records.find(r => r.recordKey === String(key).toUpperCase() || r.recordKey === key);
    if (!rec) api.fail(404, 'NOT_FOUND', '记录不存在：' + key);
    return rec;
  }
  const actorOf = u => ({ username: u.username, fullName: u.fullName || api.fullName(u.username), role: u.role });
  const isTerminal = (wf, rec) => rec.status === 'cancelled' || !!(wf && (wf.terminalStates || []).includes(rec.status));

  // Adds one history entry and one version (a snapshot with its sha256, chained by prevHash).
  function change(db, rec, action, u, stepCode, comment) {
    const at = api.isoNow(), list = db.versions[rec.recordKey] = db.versions[rec.recordKey] || [];
    rec.history.push({ at, action, role: u.role, actor: u.username, actorName: u.fullName, stepCode: stepCode || '', comment: comment || '', to: rec.status });
    rec.recordVersion = (rec.recordVersion || 0) + 1;
    rec.updatedAt = at;
    const snapshot = {
      status: rec.status, stepIndex: rec.stepIndex, historyCount: rec.history.length, title: rec.title,
      persisted: { recordKey: rec.recordKey, processCode: rec.processCode, recordVersion: rec.recordVersion, criticality: rec.criticality,
        dueDate: rec.dueDate, author: rec.author.userId, lastAction: action, lastActor: u.username, lastStep: stepCode || '' },
      prevHash: list.length ? list[list.length - 1].hash : '',
      record: clone(rec)
    };
    list.push({ version: rec.recordVersion, at, action, status: rec.status, hash: sha256(JSON.stringify(snapshot)), snapshot });
  }

  function create(db, wf, input, u, demoId) {
    const values = collect(wf.fields, input);
    if (!values.title) api.fail(400, 'BAD_REQUEST', '标题不能为空');
    if (!Array.isArray(wf.steps) || !wf.steps.length) api.fail(409, 'CONFLICT', '该流程没有定义步骤');
    const sk = `${wf.recordPrefix || wf.code}-${new Date().getFullYear()}`;
    const n = db.seq[sk] = (db.seq[sk] || 0) + 1;
    const rec = {
      recordKey: `${sk}-${String(n).padStart(3, '0')}`, processCode: wf.code, processName: wf.name, title: values.title,
      status: 'open', stepIndex: 0, stepCount: wf.steps.length, criticality: values.criticality || '', dueDate: values.dueDate || '',
      demo: !!demoId, recordVersion: 0, author: { userId: u.username, name: u.fullName, role: u.role },
      createdAt: api.isoNow(), data: { record: values },
      steps: wf.steps.map((s, i) => ({ code: s.code, name: s.name, status: i ? 'pending' : 'current', completedByRole: '', completedBy: '', signedBy: '', completedAt: '', formData: {} })),
      history: []
    };
    if (demoId) rec.demoId = demoId;
    db.records.push(rec);
    change(db, rec, '创建', u, '', values.summary);
    return rec;
  }

  function applyStep(db, rec, wf, step, values, u, sign) {
    const at = api.isoNow(), rs = rec.steps[rec.stepIndex] = rec.steps[rec.stepIndex] || { code: step.code, name: step.name };
    Object.assign(rs, { status: 'done', completedByRole: u.role, completedBy: u.username, completedAt: at, formData: values });
    if (sign) Object.assign(rs, { signedBy: `${u.fullName}（${u.username}）`, signedAt: at, signReason: sign, signatureMeaning: step.signatureMeaning || '' });
    rec.status = step.onComplete || rec.status;
    rec.stepIndex += 1;
    if (rec.steps[rec.stepIndex] && !isTerminal(wf, rec)) rec.steps[rec.stepIndex].status = 'current';
    change(db, rec, sign ? '签署并完成步骤' : '完成步骤', u, step.code, sign ? `${step.name}：${sign}` : step.name);
  }

  // Signature: both factors again (user name + password, one-time nonce), a reason and consent.
  function checkSign(u, s, rec, step) {
    s = s && typeof s === 'object' ? s : {};
    if (!str(s.username)) api.fail(400, 'BAD_REQUEST', '签名步骤需要电子签名：请填写用户名、口令、一次性验证码和签署说明');
    if (str(s.username) !== u.username) api.fail(403, 'FORBIDDEN', '签名用户名与当前登录账号不一致，不能代他人签名');
    if (str(s.reason).length < 3) api.fail(400, 'BAD_REQUEST', '签署说明至少 3 个字');
    if (s.agreed !== true && s.agreed !== 'true') api.fail(400, 'BAD_REQUEST', '请勾选签署确认后再提交');
    if (!api.verifyPassword(u.username, String(s.password || ''))) api.fail(403, 'FORBIDDEN', '签名失败：口令不正确');
    if (!str(s.nonce) || !api.consumeNonce(u.username, str(s.nonce))) api.fail(403, 'FORBIDDEN', '签名失败：一次性验证码无效、已使用或已超过 120 秒，请重新获取');
    return str(s.reason);
  }

  // ---------- demo records ----------
  const DEMOS = [
    { id: 'demo-mon', type: 'MON-CYCLE', user: 'demo_cra', role: 'cra', days: 14,
      values: { title: '01 中心第 2 次常规监查', summary: '常规监查：知情同意、SDV 与药品管理抽查', criticality: '中' },
      step: { visitDate: 3, scope: '知情同意书全部核对；前 10 例受试者 SDV；试验用药品库存与温度记录' } },
    { id: 'demo-sae', type: 'SAE-TRACK', user: 'demo_crc', role: 'crc', days: 1,
      values: { title: '受试者 0012 因肺炎住院', summary: '受试者电话告知因发热、咳嗽入院，诊断社区获得性肺炎', subjectNo: '0012', criticality: '紧急' },
      step: { awarenessAt: -3, event: '第 3 周期给药后第 9 天发热 39.2℃ 伴咳嗽，当地医院收治入院', seriousness: '住院或延长住院' } },
    { id: 'demo-capa', type: 'CAPA', user: 'demo_cra', role: 'cra', days: 30,
      values: { title: '访视超窗反复发生', summary: '近 3 个月 4 例访视超窗，需要系统性纠正与预防', criticality: '高' } }
  ];
  function seed(db) {
    let added = 0;
    for (const d of DEMOS) {
      const wf = wfOf(d.type);
      if (!wf || db.records.some(r => r.demoId === d.id)) continue;
      const u = { username: d.user, fullName: api.fullName(d.user), role: d.role }, now = new Date();
      const rec = create(db, wf, Object.assign({ dueDate: ymd(new Date(now.getTime() + d.days * 864e5)) }, d.values), u, d.id);
      if (d.step) {
        const st = wf.steps[0], v = {};
        for (const [k, x] of Object.entries(d.step))
          v[k] = typeof x !== 'number' ? x : k.endsWith('At') ? ymdhm(new Date(now.getTime() + x * 36e5)) : ymd(new Date(now.getTime() + x * 864e5));
        applyStep(db, rec, wf, st, collect(st.form, v), u, '');
      }
      added++;
    }
    return added;
  }

  // ---------- routes ----------
  api.route('GET', '/api/records', () => ({ records: load().records.slice().reverse(), types: wfs() }), { perm: 'record.read' });

  api.route('POST', '/api/records/seed-demo', () => {
    const db = load(), added = seed(db);
    save(db);
    return { added };
  }, { perm: 'record.admin' });

  api.route('POST', '/api/records', ctx => {
    const wf = wfOf(str(ctx.body.type));
    if (!wf) api.fail(400, 'BAD_REQUEST', '未知的流程类型：' + str(ctx.body.type));
    const db = load(), rec = create(db, wf, ctx.body.values, actorOf(ctx.user));
    save(db);
    return rec;
  }, { perm: 'record.create' });

  api.route('GET', '/api/records/:key', ctx => find(load(), ctx.params.key), { perm: 'record.read' });

  api.route('POST', '/api/records/:key/step', ctx => {
    const db = load(), rec = find(db, ctx.params.key), wf = wfOf(rec.processCode), u = actorOf(ctx.user), b = ctx.body;
    if (!wf) api.fail(409, 'CONFLICT', '找不到该记录的流程定义：' + rec.processCode);
    if (isTerminal(wf, rec)) api.fail(409, 'CONFLICT', `记录已处于终止状态（${rec.status}），不能再推进`);
    const step = wf.steps[rec.stepIndex];
    if (!step) api.fail(409, 'CONFLICT', '该记录的全部步骤已完成');
    if (str(b.code) !== step.code) api.fail(409, 'CONFLICT', `提交的步骤（${str(b.code) || '空'}）不是当前步骤「${step.name}」（${step.code}），请刷新记录`);
    const roles = Array.isArray(step.role) ? step.role : ['*'];
    if (!roles.includes('*') && !roles.includes(u.role))
      api.fail(403, 'FORBIDDEN', `角色门未通过：本步骤要求由 ${roles.map(roleText).join(' / ')} 执行，当前角色是 ${roleText(u.role)}`);
    if (step.independentOfAuthor && rec.author && rec.author.userId === u.username)
      api.fail(403, 'FORBIDDEN', '独立复核门未通过：记录提出人不能执行本步骤，须由其他人员独立复核');
    const values = collect(step.form, b.values);
    const sign = step.type === 'signature' ? checkSign(u, b.sign, rec, step) : '';
    applyStep(db, rec, wf, step, values, u, sign);
    save(db);
    if (sign) api.audit('signature', u.username, sign, `${rec.recordKey} ${step.code} v${rec.recordVersion}：${step.signatureMeaning || step.name}`);
    return rec;
  }, { perm: 'record.step' });

  api.route('POST', '/api/records/:key/cancel', ctx => {
    const db = load(), rec = find(db, ctx.params.key), wf = wfOf(rec.processCode), reason = str(ctx.body.reason);
    if (reason.length < 5) api.fail(400, 'BAD_REQUEST', '取消必须说明理由（至少 5 个字）');
    if (isTerminal(wf, rec)) api.fail(409, 'CONFLICT', `记录已处于终止状态（${rec.status}），不能取消`);
    const cur = rec.steps[rec.stepIndex];
    if (cur) cur.status = 'cancelled';
    rec.status = 'cancelled';
    rec.cancelReason = reason;
    change(db, rec, '取消', actorOf(ctx.user), cur ? cur.code : '', reason);
    save(db);
    return rec;
  }, { perm: 'record.step' });

  api.route('DELETE', '/api/records/:key', ctx => {
    const db = load(), rec = find(db, ctx.params.key);
    if (!rec.demo) api.fail(403, 'FORBIDDEN', '仅演示记录可删除，真实记录不可删除');
    db.records = db.records.filter(r => r !== rec);
    delete db.versions[rec.recordKey];
    save(db);
    return { ok: true };
  }, { perm: 'record.admin' });

  api.route('GET', '/api/records/:key/versions', ctx => {
    const db = load(), rec = find(db, ctx.params.key);
    return { versions: (db.versions[rec.recordKey] || []).map(v => ({ version: v.version, at: v.at, action: v.action, status: v.status })) };
  }, { perm: 'record.read' });

  api.route('GET', '/api/records/:key/versions/:v', ctx => {
    const db = load(), rec = find(db, ctx.params.key);
    const v = (db.versions[rec.recordKey] || []).find(x => String(x.version) === String(ctx.params.v));
    if (!v) api.fail(404, 'NOT_FOUND', `版本不存在：${rec.recordKey} v${ctx.params.v}`);
    return { version: v.version, action: v.action, at: v.at, hash: v.hash, hashOk: sha256(JSON.stringify(v.snapshot)) === v.hash, snapshot: v.snapshot };
  }, { perm: 'record.read' });

  // ---------- exports ----------
  const cell = v => {
    let s = v == null ? '' : typeof v === 'object' ? Object.entries(v).map(([k, x]) => `${k}=${x}`).join('; ') : String(v);
    if (/^[=+\-@\t\r]/.test(s)) s = "'" + s;  // keep spreadsheet programs from running a cell as a formula
    return /[",\r\n]/.test(s) ? '"' + s.replace(/"/g, '""') + '"' : s;
  };
  const csv = rows => api.text('\uFEFF' + rows.map(r => r.map(cell).join(',')).join('\r\n') + '\r\n', 'text/csv; charset=utf-8');
  const histRows = rec => [['时间', '动作', '角色', '用户', '步骤', '说明', '→']]
    .concat(rec.history.map(e => [e.at, e.action, e.role, e.actor, e.stepCode, e.comment, e.to]));

  api.route('GET', '/api/export/records.csv', () => csv([['编号', '流程代码', '流程', '标题', '状态', '进度', '严重度', '期限', '提出人', '提出人角色', '版本', '演示', '创建时间']]
    .concat(load().records.map(r => [r.recordKey, r.processCode, r.processName, r.title, r.status, `${r.stepIndex}/${r.stepCount}`, r.criticality,
      r.dueDate, r.author.name, r.author.role, r.recordVersion, r.demo ? '是' : '', r.createdAt]))), { perm: 'record.read' });

  api.route('GET', '/api/export/checklists/:id.csv', ctx => {
    let lists = [];
    try { lists = (api.content('checklists') || {}).checklists || []; } catch (e) { lists = []; }
    const cl = lists.find(c => c.id === ctx.params.id);
    if (!cl) api.fail(404, 'NOT_FOUND', '核查清单不存在：' + ctx.params.id);
    return csv([['清单', '编号', '条目', '关键', '怎么做', '为什么']]
      .concat((cl.items || []).map(it => [cl.title, it.id, it.text, it.critical ? '是' : '否', it.hint, it.why])));
  }, { perm: 'content.read' });

  api.route('GET', '/api/export/record/:key.csv', ctx => {
    const rec = find(load(), ctx.params.key);
    return csv([['编号', '流程', '标题', '状态', '进度', '严重度', '期限', '提出人', '版本'],
      [rec.recordKey, rec.processName, rec.title, rec.status, `${rec.stepIndex}/${rec.stepCount}`, rec.criticality, rec.dueDate, `${rec.author.name}（${rec.author.role}）`, rec.recordVersion],
      [], ['字段', '值']].concat(Object.entries(rec.data.record || {}), [[], ['步骤', '名称', '状态', '执行者', '执行角色', '签署', '签署含义', '完成时间', '表单数据']],
      rec.steps.map(s => [s.code, s.name, s.status, s.completedBy, s.completedByRole, s.signedBy, s.signatureMeaning, s.completedAt, s.formData]), [[]], histRows(rec)));
  }, { perm: 'record.read' });

  api.route('GET', '/api/export/sae/:key.txt', ctx => {
    const rec = find(load(), ctx.params.key), wf = wfOf(rec.processCode) || { fields: [], steps: [] }, v = rec.data.record || {};
    if (rec.processCode !== 'SAE-TRACK') api.fail(400, 'BAD_REQUEST', '仅 SAE-TRACK 记录可以生成 SAE 报送稿');
    const labelOf = (fields, k) => short(((fields || []).find(f => f.key === k) || {}).label || k);
    const L = ['SAE 报告草稿（由 PriteTor 根据记录生成，须研究者核对后按申办方/伦理要求正式报送）', '',
      `记录编号：${rec.recordKey}    状态：${rec.status}    版本：v${rec.recordVersion}`, `提出人：${rec.author.name}（${roleText(rec.author.role)}）    生成时间：${ymdhm(new Date())}`, ''];
    L.push('【基本信息】');
    for (const [k, x] of Object.entries(v)) L.push(`${labelOf(wf.fields, k)}：${x}`);
    const aw = (rec.steps.find(s => s.formData && 'awarenessAt' in s.formData) || { formData: {} }).formData.awarenessAt;
    const t0 = aw ? parseLocal(aw, true) : null;
    L.push('', '【24 小时时限】');
    if (!t0) L.push('尚未填写首次获知时间（分诊步骤填写后计算截止时间）。');
    else {
      const dl = new Date(t0.getTime() + 864e5), left = (dl - Date.now()) / 36e5;
      L.push(`首次获知时间：${aw}`, `上报截止时间：${ymdhm(dl)}（获知后 24 小时）`);
      const rep = rec.steps.map(s => s.formData && s.formData.reportedAt).find(Boolean), tr = rep && parseLocal(rep, true);
      if (tr) L.push(`实际上报时间：${rep}（${tr <= dl ? '在时限内' : '超出时限 ' + ((tr - dl) / 36e5).toFixed(1) + ' 小时，须说明延误原因'}）`);
      else L.push(left >= 0 ? `当前剩余：${left.toFixed(1)} 小时` : `已超出时限 ${(-left).toFixed(1)} 小时——立即上报并说明延误原因`);
    }
    wf.steps.forEach((st, i) => {
      const s = rec.steps[i] || {};
      L.push('', `【${i + 1}. ${st.name}】 ${s.status === 'done' ? '已完成' : s.status === 'current' ? '进行中' : s.status === 'cancelled' ? '已取消' : '待执行'}`);
      for (const [k, x] of Object.entries(s.formData || {})) L.push(`${labelOf(st.form, k)}：${x || '（未填）'}`);
      if (s.completedAt) L.push(`执行：${s.completedBy}（${roleText(s.completedByRole)}） ${s.completedAt}`);
      if (s.signedBy) L.push(`电子签名：${s.signedBy} ${s.signedAt} · ${s.signatureMeaning} · 说明：${s.signReason}`);
    });
    L.push('', '【流转记录】');
    for (const e of rec.history) L.push(`${e.at}  ${e.action}  ${e.actor}（${roleText(e.role)}）  ${e.stepCode}  ${e.comment}  → ${e.to}`);
    L.push('', '注：本稿为草稿，不替代研究者签字的正式 SAE 报告表。');
    return api.text(L.join('\r\n') + '\r\n', 'text/plain; charset=utf-8');
  }, { perm: 'record.read' });

  load();  // first start: seeds the demo records when records.json does not exist yet
};
