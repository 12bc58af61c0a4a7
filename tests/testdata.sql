-- Rows the tests read; run.sh loads them into a fresh cmall database after the schema.
INSERT INTO product_type (typecode, typename, sort) VALUES ('fruit', '水果', 1), ('tea', '茶叶', 2);
INSERT INTO product (id, name, typecode, propertycode, isindex, price, img, sort) VALUES
  (1, '红富士苹果', 'fruit', 'hot', '1', 6.25, 'upload/p1.png', 0),
  (2, '绿茶01', 'tea', 'new', '0', 30, 'upload/p2.png', 1), (3, '绿茶02', 'tea', 'new', '0', 30, '', 2),
  (4, '绿茶03', 'tea', 'new', '0', 30, '', 3), (5, '绿茶04', 'tea', 'new', '0', 30, '', 4),
  (6, '绿茶05', 'tea', 'new', '0', 30, '', 5), (7, '绿茶06', 'tea', 'new', '0', 30, '', 6),
  (8, '绿茶07', 'tea', 'new', '0', 30, '', 7), (9, '绿茶08', 'tea', 'new', '0', 30, '', 8),
  (10, '绿茶09', 'tea', 'new', '0', 30, '', 9), (11, '绿茶10', 'tea', 'new', '0', 30, '', 10),
  (12, '绿茶11', 'tea', 'old', '0', 30, '', 11);
INSERT INTO help (id, title, content, sort) VALUES (1, '用户服务协议', '服务条款', 1), (2, '隐私政策', '隐私条款', 2), (3, '如何退货', '七天无理由', 3);
INSERT INTO public_info (infokey, content) VALUES ('servicephone', '400-000-0000');
INSERT INTO ad (type, img, url, sort) VALUES ('index', '../../upload/ad2.png', '', 2), ('index', '../../upload/ad1.png', '', 1), ('newer', '../../upload/ad3.png', '', 3);
INSERT INTO user (id, loginkey, logintype, username) VALUES (101, 'other', 'wechat', '别人');
INSERT INTO address (id, userid, name, mobile, detailad, isdefault) VALUES (100, 101, '别人', '13900000000', '别处', 1);
INSERT INTO order_main (id, userid, order_sn, name, pay_amount, status) VALUES (100, 101, 'SN-OTHER', '别人的订单', 9, 0);
INSERT INTO youhuiquan (id, name, amount, minamount, begintime, endtime, isnewer, activityid) VALUES
  (1, '满100减10', 10, 100, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 30 DAY, 0, 'act1'),
  (2, '新人5元', 5, 0, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 30 DAY, 1, 'newer'),
  (3, '过期券', 20, 200, NOW() - INTERVAL 30 DAY, NOW() - INTERVAL 1 DAY, 0, 'act2');
