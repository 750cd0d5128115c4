'use strict';
// 引擎测试：按 Loader 启动引擎的方式（CAXA_BIN 指向程序目录，EE_* 环境变量）运行 analyze_cli.js。
const test = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { spawnSync } = require('child_process');
const { makeShop, writeXlsx } = require('./fixture');
const engine = require('../../payload/analyze_cli.js');

const CLI = path.join(__dirname, '../../payload/analyze_cli.js');

function run(s, env, args) {
  const r = spawnSync(process.execPath, [CLI, ...(args || [s.prog])], {
    encoding: 'utf8',
    env: Object.assign({ PATH: process.env.PATH, CAXA_BIN: path.join(s.prog, 'Loader'), EE_FEATURE_BITS: '255' }, env),
  });
  const lines = r.stdout.split('\n');
  const value = (label) => {
    const l = lines.find((x) => x.includes(label + '：'));
    return l === undefined ? undefined : l.split('：')[1];
  };
  return { code: r.status, out: r.stdout, lines, value };
}

function single(s, carrier, mode, extra) {
  const name = carrier.replace('（未授权）', '');
  return Object.assign({
    EE_MODE: mode, EE_CARRIER: carrier, EE_BILL_FILE: path.join(s.shop, name + '账单.xlsx'),
    EE_ORDER_DIR: path.join(s.shop, name), EE_PRICE_FILE: path.join(s.prog, 'pricetables', '申通价格表.xlsx'),
  }, extra);
}

test('price run: summary, spec lines, run folder and report', () => {
  const s = makeShop();
  const r = run(s, single(s, '申通（未授权）', 'price'));
  assert.strictEqual(r.code, 0, r.out);
  assert.strictEqual(r.value('订单总数'), '6');
  assert.strictEqual(r.value('比对订单'), '5');
  assert.strictEqual(r.value('差异运单'), '1');
  assert.strictEqual(r.value('异常运单'), '2');
  assert.strictEqual(r.value('多收金额'), '2.00 元');
  assert.ok(r.lines.includes('[ORDERS_USED] 6'));
  assert.ok(r.lines.includes('[MISSING_SPEC]\t1\t250\t试吃样品 250g'));
  assert.ok(r.lines.includes('[DIFF_SPEC]\t1\t2000\t差异大\t2.00\t核桃 两袋装'));
  const runDir = r.lines.find((l) => l.startsWith('[RUN_DIR] ')).slice(10);
  assert.match(path.basename(runDir), /^\d{8}-\d{6}_申通_price$/);
  const html = fs.readFileSync(r.value('报表已生成'), 'utf8');
  assert.ok(html.includes('<td style="color:#c00;font-weight:bold">新疆</td>'));
  assert.ok(html.includes('<td>ST005</td><td style="color:#c00;font-weight:bold">西藏</td>'));
  assert.ok(html.includes('无价格') && html.includes('重复计费') && html.includes('未知规格'));
  assert.strictEqual(r.lines[r.lines.length - 2], '====== 完成 ======');
});

test('order and weight runs', () => {
  const s = makeShop();
  const o = run(s, single(s, '申通', 'order'));
  assert.strictEqual(o.code, 0, o.out);
  assert.deepStrictEqual([o.value('订单总数'), o.value('比对订单'), o.value('异常运单')], ['6', '5', '2']);
  assert.strictEqual(o.value('差异运单'), undefined);
  const w = run(s, single(s, '韵达', 'weight'));
  assert.strictEqual(w.code, 0, w.out);
  assert.strictEqual(w.value('差异运单'), '1');
  assert.ok(w.lines.includes('[DIFF_SPEC]\t1\t1000\t超重\t0.00\t核桃'));
});

test('refusals: unauthorised carrier, bill without tracking column, quota, no orders', () => {
  const s = makeShop();
  const unauth = run(s, single(s, '韵达', 'order', { EE_FEATURE_BITS: '1' }));
  assert.strictEqual(unauth.code, 2);
  assert.match(unauth.out, /^\[ERROR\] .*韵达/m);

  writeXlsx(path.join(s.shop, '坏账单.xlsx'), [['单据', '金额'], ['x', 1]]);
  const bad = run(s, single(s, '申通', 'order', { EE_BILL_FILE: path.join(s.shop, '坏账单.xlsx') }));
  assert.strictEqual(bad.code, 1);
  assert.match(bad.out, /^\[FATAL\] 账单中找不到运单号列/m);

  const quota = run(s, single(s, '申通', 'order', { EE_MAX_ORDERS: '100', EE_MONTHLY_USED: '95' }));
  assert.strictEqual(quota.code, 1);
  assert.match(quota.out, /^\[FATAL\] 本月订单配额不足/m);
  assert.doesNotMatch(quota.out, /\[ORDERS_USED\]/);
  assert.strictEqual(run(s, single(s, '申通', 'order', { EE_MAX_ORDERS: '100', EE_MONTHLY_USED: '94' })).code, 0);

  const none = run(s, single(s, '申通', 'order', { EE_ORDER_DIR: path.join(s.shop, '没有') }));
  assert.strictEqual(none.code, 1);
  assert.match(none.out, /^\[FATAL\] 订单目录中没有读到任何运单/m);
});

test('whole-folder run: price where a table exists, weight otherwise, limits and counted carriers', () => {
  const s = makeShop();
  const all = run(s, { EE_BATCH: '1' }, [s.shop]);
  assert.strictEqual(all.code, 0, all.out);
  assert.ok(all.lines.includes('[BATCH_CARRIER] 申通') && all.lines.includes('[BATCH_CARRIER] 韵达'));
  assert.strictEqual(all.value('【申通】多收金额'), '2.00 元');
  assert.strictEqual(all.value('【韵达】差异运单'), '1');
  assert.match(all.out, /^\[WARN\] 跳过 邮政/m);
  assert.ok(all.lines.includes('[ORDERS_USED] 8'));
  assert.match(all.lines.find((l) => l.startsWith('[RUN_DIR] ')), /_全部_batch$/);

  const limited = run(s, { EE_TIER_MAX_CARRIERS: '1', EE_BATCH_COUNTED_CARRIERS: '申通' }, [s.shop]);
  assert.ok(!limited.lines.includes('[BATCH_CARRIER] 韵达'));
  assert.ok(limited.lines.includes('[ORDERS_USED] 0'));
  const unauth = run(s, { EE_FEATURE_BITS: '4' }, [s.shop]);
  assert.ok(!unauth.lines.includes('[BATCH_CARRIER] 申通') && unauth.lines.includes('[BATCH_CARRIER] 韵达'));
});

test('weight estimate: catalogue match, pack rule, carton tier, unknown specs', () => {
  const cfg = engine.loadConfig(makeShop().prog);
  const est = engine.estimateWeight(cfg, [{ text: '大枣', qty: 3 }]);
  assert.ok(est.known && Math.abs(est.kg - 1.604) < 1e-9); // 1.5kg ≤ 2.00 档 +0.104
  assert.ok(Math.abs(engine.estimateWeight(cfg, [{ text: '核桃两袋装', qty: 1 }]).net - 2) < 1e-9);
  assert.ok(Math.abs(engine.estimateWeight(cfg, [{ text: '核桃', qty: 3 }]).kg - 3.215) < 1e-9); // 兜底档
  assert.deepStrictEqual(engine.estimateWeight(cfg, [{ text: '红枣', qty: 1 }, { text: '样品', qty: 1 }]).unknown, ['样品']);
  assert.strictEqual(engine.estimateWeight(cfg, [{ text: '苹果', qty: 1 }]).known, false);
  assert.deepStrictEqual(['500g', '2kg', '5斤', '1.5公斤', '无'].map(engine.gramsFromText), [500, 2000, 2500, 1500, 0]);
});

test('tiers, prices above the last tier and thresholds', () => {
  const model = { tiers: [0.5, 1, 2, 3], extraFrom: 1 };
  assert.deepStrictEqual([0.3, 0.5, 0.51, 3, 3.2].map((w) => engine.chargeable(model.tiers, w)), [0.5, 0.5, 1, 3, 4]);
  const row = { p: [3, 4, 5, 6], first: 6, extra: 2 };
  assert.strictEqual(engine.priceAt(model, row, 1), 4);
  assert.strictEqual(engine.priceAt(model, row, 4), 12); // 6 + ⌈4 − 1⌉ × 2
  const th = { normalAbs: 0.5, normalRel: 0.15, midAbs: 2, midRel: 0.3, zeroFloor: 0.01 };
  assert.deepStrictEqual(engine.judge(th, 0.005, 4), { diff: 0, mark: '归零' });
  assert.strictEqual(engine.judge(th, 0.5, 4).mark, '正常');
  assert.strictEqual(engine.judge(th, 0.5, 2).mark, '差异中'); // 25% > 15%
  assert.strictEqual(engine.judge(th, -2, 10).mark, '差异中');
  assert.strictEqual(engine.judge(th, 2.5, 10).mark, '差异大');
  assert.strictEqual(engine.judge(th, 1, 0).mark, '差异大');
});

test('price sources: xlsx layout, prices.json first, saved carriers and thresholds', () => {
  const s = makeShop();
  const f = path.join(s.root, '邮政价.xlsx');
  writeXlsx(f, [['地区', '≤0.5kg', '≤1kg', '续重'], ['备注：偏远另计'], ['广东省', 5, 6, 1.5]]);
  const pm = engine.readPriceFile(f, 'youzheng');
  assert.deepStrictEqual(pm.tiers, [0.5, 1, 2, 3, 4, 5, 6]);
  assert.strictEqual(pm.extraFrom, 6);
  assert.deepStrictEqual(pm.rows, [{ prov: '广东省', p: [5, 6, 0, 0, 0, 0, 0], first: 0, extra: 1.5 }]);

  fs.writeFileSync(path.join(s.prog, 'prices.json'), JSON.stringify({ version: 1, carriers: { '申通': {
    tiers: [1], extraFrom: 1, rows: [{ prov: '江苏', p: [10], first: 10, extra: 1 }] } } }));
  fs.writeFileSync(path.join(s.prog, 'thresholds.json'), JSON.stringify({ zeroFloor: 100 }));
  const r = run(s, single(s, '申通', 'price'));
  assert.match(r.out, /价格来源：prices\.json（1 个省份）/);
  assert.strictEqual(r.value('差异运单'), '0'); // 归零阈值 100 元：全部归零
  assert.strictEqual(r.value('少收金额'), '0.00 元');

  fs.writeFileSync(path.join(s.prog, 'carriers.json'), JSON.stringify([{ name: '申通', billKeyword: '申通',
    orderSubdir: '申通', trackCols: ['单据号'], provCols: [], actualCols: [], feeWtCols: [], origWtCols: [] }]));
  const cfg = engine.loadConfig(s.prog);
  assert.deepStrictEqual(Object.keys(cfg.carriers), ['申通']);
  assert.strictEqual(run(s, single(s, '申通', 'order')).code, 1);
});
