-- Staging table of the sync: emptied by step 2, filled by step 4, read back by step 5.
CREATE TABLE IF NOT EXISTS actualiza_inventario (
  sku VARCHAR(100),
  cantidad DOUBLE
);
