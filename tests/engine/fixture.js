'use strict';
// 测试数据：在临时目录里造一个小店铺（申通、韵达两家）和程序目录（specs.json 等），全部由代码生成。
const fs = require('fs');
const os = require('os');
const path = require('path');
const XLSX = require('../../payload/node_modules/xlsx');

function writeXlsx(file, rows, sheet) {
  const wb = XLSX.utils.book_new();
  XLSX.utils.book_append_sheet(wb, XLSX.utils.aoa_to_sheet(rows), sheet || 'Sheet1');
  fs.mkdirSync(path.dirname(file), { recursive: true });
  XLSX.writeFile(wb, file);
}

function makeShop() {
  const root = fs.mkdtempSync(path.join(os.tmpdir(), 'engine-'));
  const prog = path.join(root, 'prog');
  const shop = path.join(root, 'shop');
  fs.mkdirSync(prog, { recursive: true });
  fs.writeFileSync(path.join(prog, 'specs.json'), JSON.stringify([
    { name: '红枣', keywords: '红枣,大枣', weightGrams: 500, unit: '袋', isFixed: true, note: '' },
    { name: '核桃', keywords: '核桃', weightGrams: 1000, unit: '袋', isFixed: true, note: '' },
    { name: '样品', keywords: '样品', weightGrams: 0, unit: '件', isFixed: false, note: '' },
  ]));
  fs.writeFileSync(path.join(prog, 'pack_rules.json'), JSON.stringify([{ keyword: '两袋装', count: 2 }]));
  // 申通（默认档 0.5/1/2/3）：江苏 ≤0.5 3元 ≤1 4元 ≤2 5元 ≤3 6元
  writeXlsx(path.join(prog, 'pricetables', '申通价格表.xlsx'), [
    ['省份', '0.5kg', '1kg', '2kg', '3kg', '首重', '续重'],
    ['江苏', 3, 4, 5, 6, 6, 2],
    ['新疆', 10, 12, 14, 16, 16, 8],
  ]);
  writeXlsx(path.join(shop, '申通账单.xlsx'), [
    ['申通快递对账单'],
    ['运单号', '目的省份', '结算重量', '应收金额'],
    ['ST001', '江苏省', 0.6, 4],     // 红枣 500g + 纸箱 0.041 = 0.541 → 1kg 档 4 元：归零
    ['ST002', '江苏省', 1.5, 8],     // 核桃两袋装 2kg + 0.104 → 3kg 档 6 元：多收 2 元（33%）差异大
    ['ST003', '新疆', 0.4, 12],       // 红枣 → 1kg 档 12 元：归零
    ['ST004', '江苏省', 0.3, 3],      // 样品 0 克：未知规格
    ['ST005', '西藏', 0.3, 9],        // 无价格
    ['ST099', '江苏省', 0.3, 3],      // 订单里没有
    ['ST001', '江苏省', 0.6, 4],      // 重复计费
  ]);
  writeXlsx(path.join(shop, '申通', '订单.xlsx'), [
    ['订单号', '快递单号', '商品名称', '数量'],
    ['A1', 'ST001', '新疆红枣', 1],
    ['A2', 'ST002', '核桃 两袋装', 1],
    ['A3', 'ST003', '若羌红枣', 1],
    ['A4', 'ST004', '试吃样品 250g', 1],
    ['A5', 'ST005', '大枣', 1],
    ['A6', 'ST100', '核桃', 1],
  ]);
  writeXlsx(path.join(shop, '韵达账单.xlsx'), [
    ['运单号', '目的地省', '结算重量', '金额'],
    ['YD001', '浙江', 2.5, 7],   // 核桃 1kg + 0.088 → 2kg 档；账单 2.5 → 3kg 档：超重
    ['YD002', '浙江', 0.5, 3],   // 红枣 0.541 → 1kg 档；账单 0.5 → 0.5 档：正常
  ], '5月明细');
  writeXlsx(path.join(shop, '韵达', '订单.xlsx'), [
    ['运单号', '宝贝标题', '购买数量'],
    ['YD001', '核桃', 1],
    ['YD002', '红枣', 1],
  ]);
  return { root, prog, shop };
}

module.exports = { makeShop, writeXlsx };
