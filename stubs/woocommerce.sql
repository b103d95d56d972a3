-- Stand-in for the WooCommerce store's tables: only the columns the sync touches, with sample products.
DROP TABLE IF EXISTS wp_wc_product_meta_lookup, wp_postmeta;
CREATE TABLE wp_wc_product_meta_lookup (
  product_id BIGINT NOT NULL PRIMARY KEY,
  sku VARCHAR(100),
  stock_quantity DOUBLE,
  stock_status VARCHAR(100)
);
CREATE TABLE wp_postmeta (
  meta_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  post_id BIGINT NOT NULL,
  meta_key VARCHAR(255),
  meta_value LONGTEXT
);
-- A100 is the sku of two products; A400 is hidden in the ERP; BU1032 and MC3026 are titles of pubs.
INSERT INTO wp_wc_product_meta_lookup VALUES
  (11, 'A100', 1, 'instock'), (12, 'A100', 1, 'instock'), (13, 'A200', 1, 'instock'),
  (14, 'A300', 0, 'outofstock'), (15, 'A400', 1, 'instock'), (16, 'BU1032', 1, 'instock'),
  (17, 'MC3026', 1, 'instock');
INSERT INTO wp_postmeta (post_id, meta_key, meta_value)
  SELECT product_id, '_stock', stock_quantity FROM wp_wc_product_meta_lookup
  UNION ALL SELECT product_id, '_stock_status', stock_status FROM wp_wc_product_meta_lookup;
