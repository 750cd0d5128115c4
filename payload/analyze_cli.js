'use strict';
// 快递账单审计引擎。Loader 把本目录从 Loader.payload.zip 解压到 %LOCALAPPDATA%\SolneRix\v3.0\，
// 再以 `node analyze_cli.js <dir>` 启动，工作目录与 CAXA_BIN 都指向程序所在目录。
//   单次比对：EE_MODE (price | order | weight) + EE_CARRIER / EE_BILL_FILE / EE_ORDER_DIR / EE_PRICE_FILE
//   全部分析：EE_BATCH=1 或命令行 `Loader <目录>`，在 <dir> 下自动找各家账单与订单子目录。
// 输出的 [STAGE] / [PROGRESS] / [RUN_DIR] / [ORDERS_USED] / [MISSING_SPEC] / [DIFF_SPEC] 等行由 MainForm 解析。
const fs = require('fs');
const path = require('path');
const XLSX = require('xlsx');

// 授权位顺序：bit i 对应 CARRIER_ORDER[i]（与 AppSettings.AllCarriers 一致）
const CARRIER_ORDER = ['申通', '邮政', '韵达', '极兔', '中通', '圆通', '顺丰', '京东'];
const ORDER_TRACK_COLS = ['运单号', '快递单号', '物流单号'];
const ORDER_TEXT_COLS = ['商品名称', '商品规格', '规格', '商品明细', '宝贝标题'];
const ORDER_QTY_COLS = ['数量', '商品数量', '购买数量'];
const UNAUTH_SUFFIX = '（未授权）';

// ---------------- 默认配置（与各编辑器的「恢复默认」一致） ----------------

function carrierDefault(name, adapter, billCols) {
  return Object.assign({
    name, billKeyword: name, orderSubdir: name, priceKeyword: name,
    trackCols: ['运单号', '单号', '快递单号'], provCols: ['目的地省', '收件省', '目的省份'],
    actualCols: ['合计', '金额', '计费金额', '应收金额'], feeWtCols: ['计费重量', '结算重量'],
    origWtCols: ['计费重量', '结算重量'], origWtUnit: 'kg', sheetPickerKeywords: [], priceAdapter: adapter,
  }, billCols);
}

const DEFAULT_CARRIERS = [
  carrierDefault('申通', 'shentong', { trackCols: ['运单号', '快递单号'], provCols: ['目的省份', '目的地省', '收件省'],
    actualCols: ['应收金额', '计费金额'], feeWtCols: ['结算重量', '计费重量'], origWtCols: ['结算重量', '计费重量'] }),
  carrierDefault('邮政', 'youzheng', { trackCols: ['运单号', '邮件号', '快递单号'], provCols: ['寄达省名称', '目的地省', '收件省'],
    actualCols: ['实收邮资', '计费金额'], feeWtCols: ['计费重量(克)', '计费重量'], origWtCols: ['重量(克)', '重量'], origWtUnit: 'g' }),
  carrierDefault('韵达', 'yunda', { priceKeyword: '', provCols: ['目的地省', '收件省'], actualCols: ['合计', '金额', '计费金额'],
    feeWtCols: ['结算重量', '计费重量'], origWtCols: ['结算重量', '计费重量'], sheetPickerKeywords: ['5月', '明细'] }),
  carrierDefault('极兔', 'generic', { actualCols: ['合计', '金额', '应收金额', '计费金额'] }),
  carrierDefault('中通', 'generic'),
  carrierDefault('圆通', 'generic'),
  carrierDefault('顺丰', 'generic', { actualCols: ['合计', '金额', '应收金额', '计费金额'] }),
  carrierDefault('京东', 'generic'),
];

const DEFAULT_CARTON = [
  { maxKg: 0.30, add: 0.032 }, { maxKg: 0.55, add: 0.041 }, { maxKg: 0.70, add: 0.049 },
  { maxKg: 0.95, add: 0.073 }, { maxKg: 1.38, add: 0.088 }, { maxKg: 2.00, add: 0.104 },
  { maxKg: 2.40, add: 0.161 }, { maxKg: 0, add: 0.215 },
];

const DEFAULT_THRESHOLDS = { normalAbs: 0.5, normalRel: 0.15, midAbs: 2.0, midRel: 0.30, zeroFloor: 0.01 };

const DEFAULT_SPECIAL_PROVS = ['北京', '上海', '舟山', '深圳', '徐州', '内蒙', '海南', '甘肃', '青海', '宁夏', '新疆', '西藏'];

// 价格算法只决定默认重量档（与 PriceTableEditorForm.DefaultTiers 一致）
function adapterTiers(adapter) {
  if (adapter === 'shentong' || adapter === 'yunda') return { tiers: [0.5, 1, 2, 3], extraFrom: 1 };
  if (adapter === 'youzheng') return { tiers: [0.5, 1, 2, 3, 4, 5, 6], extraFrom: 6 };
  return { tiers: [1], extraFrom: 1 };
}

// ---------------- 小工具 ----------------

function log(line) { process.stdout.write(line + '\n'); }

function readJson(file, fallback) {
  try {
    if (!fs.existsSync(file)) return fallback;
    const text = fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, '').trim();
    return text ? JSON.parse(text) : fallback;
  } catch (e) {
    log('[WARN] 配置文件 ' + path.basename(file) + ' 无法解析，已使用默认值：' + e.message);
    return fallback;
  }
}

function cellStr(v) {
  if (v === null || v === undefined) return '';
  if (typeof v === 'number') return Number.isInteger(v) ? v.toFixed(0) : String(v);
  return String(v).trim();
}

function num(v) {
  if (typeof v === 'number') return v;
  const n = parseFloat(cellStr(v).replace(/[,，¥￥元\s]/g, ''));
  return Number.isFinite(n) ? n : 0;
}

function list(v) {
  if (Array.isArray(v)) return v.map(cellStr).filter(Boolean);
  return cellStr(v).split(/[,，]/).map((s) => s.trim()).filter(Boolean);
}

function round2(v) { return Math.round(v * 100) / 100; }
function fmtMoney(v) { return round2(v).toFixed(2); }
function fmtKg(v) { return (Math.round(v * 1000) / 1000).toString(); }

function isExcel(name) { return /\.(xlsx|xls)$/i.test(name) && !name.startsWith('~$'); }

function sheetRows(ws) { return XLSX.utils.sheet_to_json(ws, { header: 1, defval: '', raw: true, blankrows: false }); }

function stamp(d) {
  const p = (n) => String(n).padStart(2, '0');
  return d.getFullYear() + p(d.getMonth() + 1) + p(d.getDate()) + '-' + p(d.getHours()) + p(d.getMinutes()) + p(d.getSeconds());
}

function envInt(name) {
  const n = parseInt(process.env[name] || '', 10);
  return Number.isFinite(n) ? n : 0;
}

function isAuthorised(name, bits) {
  const i = CARRIER_ORDER.indexOf(name);
  return i >= 0 && (bits & (1 << i)) !== 0;
}

class Fatal extends Error {}

// ---------------- 程序目录下的配置 ----------------

function loadConfig(progDir) {
  const file = (n) => path.join(progDir, n);
  const carriers = {};
  for (const c of DEFAULT_CARRIERS) carriers[c.name] = c;
  const saved = readJson(file('carriers.json'), null);
  if (Array.isArray(saved) && saved.length > 0) {
    for (const k of Object.keys(carriers)) delete carriers[k];
    for (const o of saved) {
      if (!o || !cellStr(o.name)) continue;
      carriers[cellStr(o.name)] = {
        name: cellStr(o.name), billKeyword: cellStr(o.billKeyword), orderSubdir: cellStr(o.orderSubdir),
        priceKeyword: cellStr(o.priceKeyword), trackCols: list(o.trackCols), provCols: list(o.provCols),
        actualCols: list(o.actualCols), feeWtCols: list(o.feeWtCols), origWtCols: list(o.origWtCols),
        origWtUnit: cellStr(o.origWtUnit) || 'kg', sheetPickerKeywords: list(o.sheetPickerKeywords),
        priceAdapter: cellStr(o.priceAdapter) || 'generic',
      };
    }
  }

  const specs = (readJson(file('specs.json'), []) || []).filter((s) => s && typeof s === 'object').map((s) => ({
    name: cellStr(s.name), keywords: list(s.keywords).map((k) => k.toLowerCase()), grams: num(s.weightGrams),
  }));
  const packRules = (readJson(file('pack_rules.json'), []) || []).filter((r) => r && cellStr(r.keyword))
    .map((r) => ({ keyword: cellStr(r.keyword), count: num(r.count) > 0 ? num(r.count) : 1 }));

  let carton = (readJson(file('carton.json'), []) || []).filter((t) => t && typeof t === 'object')
    .map((t) => ({ maxKg: num(t.maxKg), add: num(t.add) }));
  if (carton.length === 0) carton = DEFAULT_CARTON;
  const key = (t) => (t.maxKg > 0 ? t.maxKg : Infinity);
  carton = carton.slice().sort((a, b) => key(a) - key(b));

  const th = Object.assign({}, DEFAULT_THRESHOLDS);
  const savedTh = readJson(file('thresholds.json'), {}) || {};
  for (const k of Object.keys(th)) if (num(savedTh[k]) > 0) th[k] = num(savedTh[k]);

  let specialProvs = list(readJson(file('special_provs.json'), []) || []);
  if (specialProvs.length === 0) specialProvs = DEFAULT_SPECIAL_PROVS;

  const prices = (readJson(file('prices.json'), {}) || {}).carriers || {};
  return { progDir, carriers, specs, packRules, carton, thresholds: th, specialProvs, prices };
}

// ---------------- 读取账单 / 订单 / 价格表 ----------------

function findHeader(rows, names) {
  for (let i = 0; i < rows.length; i++) {
    const cells = rows[i].map(cellStr);
    if (names.some((n) => cells.includes(n))) return i;
  }
  return -1;
}

function pickCol(header, candidates) {
  for (const c of candidates) {
    const i = header.indexOf(c);
    if (i >= 0) return i;
  }
  return -1;
}

function readBill(file, carrier) {
  if (!file || !fs.existsSync(file)) throw new Fatal('账单文件不存在：' + (file || '(未指定)'));
  const wb = XLSX.readFile(file);
  const kws = carrier.sheetPickerKeywords;
  let names = wb.SheetNames.filter((n) => kws.some((k) => n.includes(k)));
  if (names.length === 0) names = wb.SheetNames;
  for (const sheet of names) {
    const rows = sheetRows(wb.Sheets[sheet]);
    const h = findHeader(rows, carrier.trackCols);
    if (h < 0) continue;
    const header = rows[h].map(cellStr);
    const col = {
      track: pickCol(header, carrier.trackCols), prov: pickCol(header, carrier.provCols),
      fee: pickCol(header, carrier.actualCols), wt: pickCol(header, carrier.origWtCols),
    };
    if (col.wt < 0) col.wt = pickCol(header, carrier.feeWtCols);
    const unit = carrier.origWtUnit === 'g' ? 1000 : 1;
    const out = [];
    for (const r of rows.slice(h + 1)) {
      const track = cellStr(r[col.track]);
      if (!track) continue;
      out.push({
        track, prov: col.prov >= 0 ? cellStr(r[col.prov]) : '',
        fee: col.fee >= 0 ? num(r[col.fee]) : 0, weight: col.wt >= 0 ? num(r[col.wt]) / unit : 0,
      });
    }
    return { sheet, rows: out };
  }
  throw new Fatal('账单中找不到运单号列（候选列名：' + carrier.trackCols.join('/') + '）：' + path.basename(file));
}

function readOrders(dir) {
  const orders = new Map();
  if (!dir || !fs.existsSync(dir) || !fs.statSync(dir).isDirectory()) return orders;
  for (const name of fs.readdirSync(dir).filter(isExcel).sort()) {
    const wb = XLSX.readFile(path.join(dir, name));
    for (const sheet of wb.SheetNames) {
      const rows = sheetRows(wb.Sheets[sheet]);
      const h = findHeader(rows, ORDER_TRACK_COLS);
      if (h < 0) continue;
      const header = rows[h].map(cellStr);
      const trackCol = pickCol(header, ORDER_TRACK_COLS);
      const textCols = ORDER_TEXT_COLS.map((c) => header.indexOf(c)).filter((i) => i >= 0);
      const qtyCol = pickCol(header, ORDER_QTY_COLS);
      for (const r of rows.slice(h + 1)) {
        const track = cellStr(r[trackCol]);
        if (!track) continue;
        const text = textCols.map((i) => cellStr(r[i])).filter(Boolean).join(' ');
        const qty = qtyCol >= 0 && num(r[qtyCol]) > 0 ? num(r[qtyCol]) : 1;
        if (!orders.has(track)) orders.set(track, []);
        orders.get(track).push({ text, qty });
      }
    }
  }
  return orders;
}

/** 读取价格表 xlsx，规则同 PriceTableEditorForm.MapXlsxToRows；档位取价格算法的默认档。 */
function readPriceFile(file, adapter) {
  const model = adapterTiers(adapter);
  const wb = XLSX.readFile(file);
  let rows = [];
  for (const sheet of wb.SheetNames) {
    rows = sheetRows(wb.Sheets[sheet]).filter((r) => r.some((c) => cellStr(c)));
    if (rows.length) break;
  }
  if (rows.length === 0) return Object.assign({ rows: [] }, model);
  const headers = rows[0].map(cellStr);
  let provCol = -1, firstCol = -1, extraCol = -1;
  const priceCols = [];
  headers.forEach((h, c) => {
    if (provCol < 0 && /省|区域|地区/.test(h)) { provCol = c; return; }
    if (firstCol < 0 && /首重|首价/.test(h)) { firstCol = c; return; }
    if (extraCol < 0 && /续重|续价/.test(h)) { extraCol = c; return; }
    if (/\d/.test(h) && (/kg/i.test(h) || /千克|≤|-|~|—/.test(h))) priceCols.push(c);
  });
  if (provCol < 0) provCol = 0;
  const n = model.tiers.length;
  const out = [];
  for (const d of rows.slice(1)) {
    const prov = cellStr(d[provCol]);
    if (prov.length < 2 || /备注|说明/.test(prov)) continue;
    const p = [];
    for (let i = 0; i < n; i++) p.push(i < priceCols.length ? num(d[priceCols[i]]) : 0);
    let first = firstCol >= 0 ? num(d[firstCol]) : 0;
    const extra = extraCol >= 0 ? num(d[extraCol]) : 0;
    if (priceCols.length === 0 && n === 1) p[0] = first;
    if (firstCol < 0 && n > 0) first = p[n - 1];
    out.push({ prov, p, first, extra });
  }
  return Object.assign({ rows: out }, model);
}

/** prices.json 里该家有价格行则优先使用，否则读价格表文件；都没有返回 null。 */
function loadPriceModel(cfg, carrier, priceFile) {
  const saved = cfg.prices[carrier.name];
  if (saved && Array.isArray(saved.rows) && saved.rows.length > 0) {
    const def = adapterTiers(carrier.priceAdapter);
    const tiers = Array.isArray(saved.tiers) && saved.tiers.length ? saved.tiers.map(num) : def.tiers;
    return {
      source: 'prices.json', tiers, extraFrom: saved.extraFrom !== undefined ? num(saved.extraFrom) : def.extraFrom,
      rows: saved.rows.map((r) => ({ prov: cellStr(r.prov), p: (r.p || []).map(num), first: num(r.first), extra: num(r.extra) })),
    };
  }
  if (priceFile && fs.existsSync(priceFile)) {
    return Object.assign({ source: path.basename(priceFile) }, readPriceFile(priceFile, carrier.priceAdapter));
  }
  return null;
}

// ---------------- 规则 ----------------

/** 商品明细里读出的克重：500g、2kg、5斤 …；读不出为 0。 */
function gramsFromText(text) {
  const m = /(\d+(?:\.\d+)?)\s*(kg|千克|公斤|斤|g|克)/i.exec(text || '');
  if (!m) return 0;
  const unit = m[2].toLowerCase();
  const factor = unit === 'g' || unit === '克' ? 1 : unit === '斤' ? 500 : 1000;
  return Math.round(parseFloat(m[1]) * factor);
}

function matchItem(specs, text) {
  const t = (text || '').toLowerCase();
  return specs.find((s) => s.keywords.some((k) => t.includes(k))) || null;
}

function packCount(rules, text) {
  const r = rules.find((x) => (text || '').includes(x.keyword));
  return r ? r.count : 1;
}

function cartonAdd(carton, netKg) {
  const t = carton.find((x) => x.maxKg > 0 && netKg <= x.maxKg) || carton.find((x) => x.maxKg <= 0);
  return t ? t.add : 0;
}

/** 一张运单的估算重量(kg)；有未知规格时 known=false，该运单不参与重量/价格比对。 */
function estimateWeight(cfg, lines) {
  let grams = 0;
  const unknown = [];
  for (const l of lines) {
    const item = matchItem(cfg.specs, l.text);
    if (!item || !(item.grams > 0)) { unknown.push(l.text); continue; }
    grams += item.grams * l.qty * packCount(cfg.packRules, l.text);
  }
  if (unknown.length > 0) return { known: false, unknown };
  const net = grams / 1000;
  return { known: true, net, kg: net + cartonAdd(cfg.carton, net), unknown };
}

/** 计费重量：第一个 ≥ 重量的档；超过最大档按整公斤向上取整。 */
function chargeable(tiers, kg) {
  const t = tiers.find((x) => x >= kg - 1e-9);
  return t !== undefined ? t : Math.ceil(kg - 1e-9);
}

function priceAt(model, row, kg) {
  const i = model.tiers.findIndex((x) => x >= kg - 1e-9);
  if (i >= 0) return num(row.p[i]);
  return row.first + Math.ceil(kg - model.extraFrom - 1e-9) * row.extra;
}

function findPriceRow(model, prov) {
  if (!prov) return null;
  return model.rows.find((r) => r.prov && prov.includes(r.prov)) || null;
}

/** 按 thresholds.json 判定：归零 → 正常 → 差异中 → 差异大（ThresholdEditorForm 的规则）。 */
function judge(th, diff, expected) {
  const abs = Math.abs(diff);
  if (abs < th.zeroFloor) return { diff: 0, mark: '归零' };
  const rel = expected > 0 ? abs / expected : Infinity;
  if (abs <= th.normalAbs && rel <= th.normalRel) return { diff, mark: '正常' };
  if (abs <= th.midAbs && rel <= th.midRel) return { diff, mark: '差异中' };
  return { diff, mark: '差异大' };
}

const MARK_RANK = { '归零': 0, '正常': 1, '差异中': 2, '差异大': 3, '超重': 3 };

/** 比对一家承运商：返回报表行、汇总和规格统计。mode = price | order | weight。 */
function compare(cfg, mode, bill, orders, model) {
  const seen = new Set();
  const found = new Set();
  const abnormal = new Set();
  const rows = [];
  const missing = new Map(); // text → Set(运单)
  const specStats = new Map(); // text → { tracks:Set, grams, diffs:[], mark }
  let diffCount = 0, over = 0, under = 0;
  const tiers = model ? model.tiers : null;

  for (const b of bill.rows) {
    const row = { track: b.track, prov: b.prov, weight: b.weight, fee: b.fee, est: null, expected: null, diff: null, mark: '' };
    rows.push(row);
    if (seen.has(b.track)) { row.mark = '重复计费'; abnormal.add(b.track); continue; }
    seen.add(b.track);
    const lines = orders.get(b.track);
    if (!lines) { row.mark = '无订单'; abnormal.add(b.track); continue; }
    found.add(b.track);
    if (mode === 'order') { row.mark = '正常'; continue; }

    const est = estimateWeight(cfg, lines);
    if (!est.known) {
      row.mark = '未知规格';
      for (const t of est.unknown) {
        if (!t) continue;
        if (!missing.has(t)) missing.set(t, new Set());
        missing.get(t).add(b.track);
      }
      continue;
    }
    row.est = est.kg;
    if (mode === 'weight') {
      row.mark = chargeable(tiers, b.weight) > chargeable(tiers, est.kg) ? '超重' : '正常';
      if (row.mark === '超重') diffCount++;
    } else {
      const pr = findPriceRow(model, b.prov);
      if (!pr) { row.mark = '无价格'; continue; }
      row.expected = priceAt(model, pr, chargeable(tiers, est.kg));
      const j = judge(cfg.thresholds, b.fee - row.expected, row.expected);
      row.diff = j.diff;
      row.mark = j.mark;
      if (j.mark === '差异中' || j.mark === '差异大') diffCount++;
      if (j.diff > 0) over += j.diff; else under -= j.diff;
    }
    for (const l of lines) {
      if (!l.text) continue;
      if (!specStats.has(l.text)) {
        const item = matchItem(cfg.specs, l.text);
        specStats.set(l.text, { tracks: new Set(), grams: Math.round(item.grams * packCount(cfg.packRules, l.text)), diffs: [], mark: '' });
      }
      const s = specStats.get(l.text);
      if (s.tracks.has(b.track)) continue;
      s.tracks.add(b.track);
      s.diffs.push(row.diff || 0);
      if (!s.mark || MARK_RANK[row.mark] > MARK_RANK[s.mark]) s.mark = row.mark;
    }
  }
  return {
    rows, missing, specStats,
    summary: { orderTotal: orders.size, matched: found.size, diffCount, abnormal: abnormal.size, over: round2(over), under: round2(under) },
  };
}

// ---------------- 报表 ----------------

function esc(s) {
  return String(s === null || s === undefined ? '' : s).replace(/[&<>"]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));
}

function summaryLines(mode, s, prefix) {
  const lines = [prefix + '订单总数：' + s.orderTotal, prefix + '比对订单：' + s.matched];
  if (mode !== 'order') lines.push(prefix + '差异运单：' + s.diffCount);
  lines.push(prefix + '异常运单：' + s.abnormal);
  if (mode === 'price') lines.push(prefix + '多收金额：' + fmtMoney(s.over) + ' 元', prefix + '少收金额：' + fmtMoney(s.under) + ' 元');
  return lines;
}

function writeReport(runDir, carrier, mode, result, cfg, sumLines) {
  const modeName = { price: '价格比对', order: '订单比对', weight: '重量比对' }[mode];
  const special = (prov) => prov && cfg.specialProvs.some((p) => prov.includes(p));
  const cell = (v, f) => (v === null || v === undefined ? '' : f(v));
  const body = result.rows.map((r) => '<tr><td>' + esc(r.track) + '</td>'
    + (special(r.prov) ? '<td style="color:#c00;font-weight:bold">' : '<td>') + esc(r.prov) + '</td>'
    + '<td>' + fmtKg(r.weight) + '</td><td>' + cell(r.est, fmtKg) + '</td><td>' + fmtMoney(r.fee) + '</td>'
    + '<td>' + cell(r.expected, fmtMoney) + '</td><td>' + cell(r.diff, fmtMoney) + '</td><td>' + esc(r.mark) + '</td></tr>').join('\n');
  const miss = [...result.missing].map(([t, s]) => '<li>' + esc(t) + '（' + s.size + ' 单）</li>').join('\n');
  const html = '<!DOCTYPE html>\n<html lang="zh-CN"><head><meta charset="utf-8"><title>' + esc(carrier + ' ' + modeName) + '</title>\n'
    + '<style>body{font-family:sans-serif;margin:24px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:4px 8px}th{background:#f0eee8}</style></head><body>\n'
    + '<h1>' + esc(carrier) + ' · ' + modeName + '</h1>\n<ul>' + sumLines.map((l) => '<li>' + esc(l) + '</li>').join('') + '</ul>\n'
    + '<table><tr><th>运单号</th><th>省份</th><th>账单重量</th><th>估算重量</th><th>账单金额</th><th>应收金额</th><th>差异</th><th>标记</th></tr>\n'
    + body + '\n</table>\n<h2>未知规格</h2>\n<ul>' + (miss || '<li>无</li>') + '</ul>\n</body></html>\n';
  const file = path.join(runDir, carrier + '_' + modeName + '报表.html');
  fs.writeFileSync(file, html, 'utf8');
  return file;
}

function emitSpecs(result) {
  for (const [text, tracks] of result.missing) log('[MISSING_SPEC]\t' + tracks.size + '\t' + gramsFromText(text) + '\t' + text);
  for (const [text, s] of result.specStats) {
    const avg = s.diffs.reduce((a, b) => a + b, 0) / s.diffs.length;
    log('[DIFF_SPEC]\t' + s.tracks.size + '\t' + s.grams + '\t' + s.mark + '\t' + fmtMoney(avg) + '\t' + text);
  }
}

// ---------------- 运行 ----------------

function makeRunDir(progDir, carrier, mode) {
  const dir = path.join(progDir, 'temp', stamp(new Date()) + '_' + carrier + '_' + mode);
  fs.mkdirSync(dir, { recursive: true });
  log('[RUN_DIR] ' + dir);
  return dir;
}

/** 月度配额：EE_MONTHLY_USED + 本次订单数超过 EE_MAX_ORDERS（> 0 时）即终止。 */
function checkQuota(used) {
  const max = envInt('EE_MAX_ORDERS');
  const monthly = envInt('EE_MONTHLY_USED');
  if (max > 0 && monthly + used > max) {
    throw new Fatal('本月订单配额不足：已用 ' + monthly + ' 单 + 本次 ' + used + ' 单，超过上限 ' + max + ' 单，请升级档次');
  }
}

function runSingle(cfg, bits) {
  const mode = process.env.EE_MODE;
  const name = cellStr(process.env.EE_CARRIER).replace(UNAUTH_SUFFIX, '').trim();
  if (!['price', 'order', 'weight'].includes(mode)) throw new Fatal('未知的比对模式：' + mode);
  if (!isAuthorised(name, bits)) { log('[ERROR] 承运商「' + name + '」未授权，请更换激活码'); return 2; }
  const carrier = cfg.carriers[name] || DEFAULT_CARRIERS.find((c) => c.name === name);

  log('[STAGE] 读取配置');
  log('[PROGRESS] 1/5 读取配置');
  let model = null;
  if (mode === 'price') {
    model = loadPriceModel(cfg, carrier, process.env.EE_PRICE_FILE);
    if (!model) throw new Fatal('价格比对需要价格表：未找到 prices.json 中「' + name + '」的价格，也未指定价格表文件');
    log('[Engine] 价格来源：' + model.source + '（' + model.rows.length + ' 个省份）');
  } else {
    model = Object.assign({ rows: [] }, adapterTiers(carrier.priceAdapter));
    const saved = cfg.prices[name];
    if (saved && Array.isArray(saved.tiers) && saved.tiers.length) model.tiers = saved.tiers.map(num);
  }

  log('[STAGE] 读取账单');
  log('[PROGRESS] 2/5 读取账单');
  const bill = readBill(process.env.EE_BILL_FILE, carrier);
  log('[Engine] 账单：' + path.basename(process.env.EE_BILL_FILE) + ' / ' + bill.sheet + '，' + bill.rows.length + ' 行');

  log('[STAGE] 读取订单');
  log('[PROGRESS] 3/5 读取订单');
  const orders = readOrders(process.env.EE_ORDER_DIR);
  if (orders.size === 0) throw new Fatal('订单目录中没有读到任何运单：' + (process.env.EE_ORDER_DIR || '(未指定)'));
  checkQuota(orders.size);
  log('[ORDERS_USED] ' + orders.size);

  log('[STAGE] 比对');
  log('[PROGRESS] 4/5 比对');
  const runDir = makeRunDir(cfg.progDir, name, mode);
  const result = compare(cfg, mode, bill, orders, model);
  emitSpecs(result);

  log('[STAGE] 生成报表');
  log('[PROGRESS] 5/5 生成报表');
  const lines = summaryLines(mode, result.summary, '');
  lines.forEach(log);
  log('报表已生成：' + writeReport(runDir, name, mode, result, cfg, lines));
  log('====== 完成 ======');
  return 0;
}

function findPriceTable(progDir, carrier) {
  const dir = path.join(progDir, 'pricetables');
  if (!fs.existsSync(dir)) return null;
  const keys = [carrier.priceKeyword, carrier.name].filter(Boolean);
  const f = fs.readdirSync(dir).filter(isExcel).sort().find((n) => keys.some((k) => n.includes(k)));
  return f ? path.join(dir, f) : null;
}

function runBatch(cfg, bits, baseDir) {
  if (!baseDir || !fs.existsSync(baseDir)) throw new Fatal('目录不存在：' + (baseDir || '(未指定)'));
  const maxCarriers = envInt('EE_TIER_MAX_CARRIERS');
  const counted = new Set(list(process.env.EE_BATCH_COUNTED_CARRIERS));
  const files = fs.readdirSync(baseDir).filter((n) => isExcel(n) && fs.statSync(path.join(baseDir, n)).isFile()).sort();

  log('[STAGE] 探测承运商');
  const jobs = [];
  for (const name of CARRIER_ORDER) {
    const carrier = cfg.carriers[name];
    if (!carrier || !isAuthorised(name, bits)) continue;
    const billName = files.find((n) => carrier.billKeyword && n.includes(carrier.billKeyword));
    const orderDir = path.join(baseDir, carrier.orderSubdir || name);
    if (!billName) { log('[WARN] 跳过 ' + name + '：目录下没有文件名含「' + carrier.billKeyword + '」的账单'); continue; }
    if (!fs.existsSync(orderDir)) { log('[WARN] 跳过 ' + name + '：没有订单子目录 ' + (carrier.orderSubdir || name)); continue; }
    if (maxCarriers > 0 && jobs.length >= maxCarriers) { log('[WARN] 跳过 ' + name + '：当前档次最多分析 ' + maxCarriers + ' 家承运商'); continue; }
    jobs.push({ name, carrier, bill: path.join(baseDir, billName), orderDir });
  }

  const runDir = makeRunDir(cfg.progDir, '全部', 'batch');
  let used = 0;
  jobs.forEach((job, i) => {
    log('[BATCH_CARRIER] ' + job.name);
    log('[PROGRESS] ' + i + '/' + jobs.length + ' ' + job.name);
    let model, bill, orders;
    try {
      model = loadPriceModel(cfg, job.carrier, findPriceTable(cfg.progDir, job.carrier));
      bill = readBill(job.bill, job.carrier);
      orders = readOrders(job.orderDir);
    } catch (e) {
      if (!(e instanceof Fatal)) throw e;
      log('[ERROR] 跳过 ' + job.name + '：' + e.message);
      return;
    }
    if (orders.size === 0) { log('[WARN] 跳过 ' + job.name + '：订单子目录中没有读到运单'); return; }
    if (!counted.has(job.name)) {
      used += orders.size;
      checkQuota(used);
    }
    const mode = model ? 'price' : 'weight';
    const result = compare(cfg, mode, bill, orders, model || Object.assign({ rows: [] }, adapterTiers(job.carrier.priceAdapter)));
    emitSpecs(result);
    const lines = summaryLines(mode, result.summary, '【' + job.name + '】');
    lines.forEach(log);
    log('报表已生成：' + writeReport(runDir, job.name, mode, result, cfg, lines));
  });
  log('[ORDERS_USED] ' + used);
  if (jobs.length === 0) log('[NOTICE] 没有可分析的承运商：请确认账单文件名与订单子目录');
  log('[PROGRESS] ' + jobs.length + '/' + jobs.length + ' 生成报表');
  log('====== 完成 ======');
  return 0;
}

function main(argv) {
  const progDir = process.env.CAXA_BIN ? path.dirname(process.env.CAXA_BIN) : process.cwd();
  const bits = envInt('EE_FEATURE_BITS');
  try {
    const cfg = loadConfig(progDir);
    if (process.env.EE_MODE && process.env.EE_BILL_FILE) return runSingle(cfg, bits);
    return runBatch(cfg, bits, argv[0]);
  } catch (e) {
    log('[FATAL] ' + (e instanceof Fatal ? e.message : '分析异常：' + (e && e.stack ? e.stack : e)));
    return 1;
  }
}

module.exports = { loadConfig, readBill, readOrders, readPriceFile, estimateWeight, chargeable, priceAt, judge, compare, gramsFromText, main };

if (require.main === module) process.exitCode = main(process.argv.slice(2));
