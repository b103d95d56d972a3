-- Stand-in for the ERP's SQL Server database: the two tables that the stock query reads, with sample rows.
DROP TABLE IF EXISTS Art, ArtDisponible;
CREATE TABLE Art (Articulo varchar(30), WMostrar int);
CREATE TABLE ArtDisponible (Empresa varchar(10), Articulo varchar(30), Almacen varchar(10), Disponible double precision);
INSERT INTO Art VALUES ('A100', 1), ('A200', 1), ('A300', 1), ('A400', 0);
-- A100 is 3 + 2 = 5; A200 is 0; A300 is negative; the last three rows are left out by the query.
INSERT INTO ArtDisponible VALUES
  ('AMSPS', 'A100', 'AMS', 3), ('AMSPS', 'A100', 'AMSWEB', 2), ('AMSPS', 'A200', 'AMS', 0),
  ('AMSPS', 'A300', 'AMSWEB', -4), ('OTRA', 'A100', 'AMS', 50), ('AMSPS', 'A200', 'CENTRAL', 7),
  ('AMSPS', 'A400', 'AMS', 9);
