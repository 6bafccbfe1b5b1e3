// Stand-in for the product's tray tool scripts\backup.js (托盘菜单「备份数据」); not the real tool.
// Copies the data folder (CRA_DATA, or <root>/data) to a new timestamped folder under <root>/backups/.
// Node's own modules only.
'use strict';
const fs = require('fs');
const path = require('path');

const ROOT = path.resolve(__dirname, '..');
const DATA = path.resolve(process.env.CRA_DATA || path.join(ROOT, 'data'));
const BACKUPS = path.join(ROOT, 'backups');

if (!fs.existsSync(DATA) || !fs.statSync(DATA).isDirectory()) {
  console.log('未找到数据文件夹，无可备份内容：' + DATA);
  console.log('(no data folder; start the service once first)');
  process.exit(1);
}

const d = new Date(), p2 = n => String(n).padStart(2, '0');
const stamp = d.getFullYear() + p2(d.getMonth() + 1) + p2(d.getDate()) + '-' + p2(d.getHours()) + p2(d.getMinutes()) + p2(d.getSeconds());
let dest = path.join(BACKUPS, 'backup-' + stamp);
for (let i = 2; fs.existsSync(dest); i++) dest = path.join(BACKUPS, 'backup-' + stamp + '-' + i);

// Recursive copy; returns the number of files copied. Skips the backup itself should it lie inside DATA.
function copyDir(from, to) {
  fs.mkdirSync(to, { recursive: true });
  let n = 0;
  for (const ent of fs.readdirSync(from, { withFileTypes: true })) {
    const src = path.join(from, ent.name), dst = path.join(to, ent.name);
    if (src === dest || src === BACKUPS) continue;
    if (ent.isDirectory()) n += copyDir(src, dst);
    else if (ent.isFile()) { fs.copyFileSync(src, dst); n++; }
  }
  return n;
}

try {
  const count = copyDir(DATA, dest);
  console.log('数据文件夹：' + DATA);
  console.log('已备份到：' + dest);
  console.log('共复制 ' + count + ' 个文件 (' + count + ' files)');
} catch (e) {
  console.log('备份失败：' + e.message);
  process.exit(1);
}
