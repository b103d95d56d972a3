/*
 * Copies stock levels from a SQL Server database into product tables in MySQL, in one pass run
 * from Main. The configured connections are checked first. A MySQL staging table is emptied and
 * refilled with one sku/quantity row per article read from SQL Server. The staged rows are read
 * back and each sku is matched to product ids. Each matched product then gets its quantity and
 * in-stock status written to three places. Every step is logged through Log, and any caught
 * failure logs the error and ends the run early.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
namespace Interface_Actualiza_Inventario
{
    class StockSyncProgram
    {
        [STAThread]
        static void Main()
        {
            // Keys ending in S configure the SQL Server source, and keys ending in M configure the
            // MySQL target. A missing key makes ToString throw a NullReferenceException before
            // anything is logged.
            string server = ConfigurationManager.AppSettings["ServidorS"].ToString();
            string database = ConfigurationManager.AppSettings["CatalogoS"].ToString();
            string uid = ConfigurationManager.AppSettings["UsuarioS"].ToString();
            string pwd = ConfigurationManager.AppSettings["ContraseniaS"].ToString();
            string serverM = ConfigurationManager.AppSettings["ServidorM"].ToString();
            string databaseM = ConfigurationManager.AppSettings["CatalogoM"].ToString();
            string uidM = ConfigurationManager.AppSettings["UsuarioM"].ToString();
            string pwdM = ConfigurationManager.AppSettings["ContraseniaM"].ToString();
            int portM = int.Parse(ConfigurationManager.AppSettings["PuertoM"].ToString());
            // A value of 0 selects the query on the titles table. Any other value selects the
            // summed ArtDisponible query.
            int ambiente = int.Parse(ConfigurationManager.AppSettings["Ambiente"].ToString());

            Log log = new Log(ConfigurationManager.AppSettings["logPath"].ToString());

            // Lista is pasted as is into an IN (...) clause, so it must already be valid SQL list
            // text, such as quoted values separated by commas. A blank or whitespace-only value
            // means every article.
            string articulos = ConfigurationManager.AppSettings["Lista"].ToString();
            List<string> SKU = new List<string>();
            List<double> existencias = new List<double>();
            List<string> id = new List<string>();
            List<string> sta = new List<string>();
            List<double> cant = new List<double>();
            string cadena = "server=" + serverM + "; uid=" + uidM + ";pwd=" + pwdM + ";database=" + databaseM + "; port=" + portM.ToString();
            string cadenaS = "Data Source=" + server + "; Initial Catalog=" + database + "; User Id=" + uid + "; Password=" + pwd;

            log.Add("***********");
            log.Add("Inicio de Proceso Interface_Actualiza_Inventario");

            //Paso 1. Validamos conexión a MySql y Sql Server
            try
            {
                // Each connection is opened and then closed straight away, only to prove it is
                // reachable. A DbException here logs and returns before the staging table is
                // touched.
                using (MySqlConnection conexionM = new MySqlConnection(cadena))
                {
                    conexionM.Open();
                    log.Add("Conexión a MySql");
                }

                using (SqlConnection conexionE = new SqlConnection(cadenaS))
                {
                    conexionE.Open();
                    log.Add("Conexión a Sql Server");
                }
            }
            catch (DbException ex)
            {
                log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                return;
            }

            //Paso 2. Limpiamos tabla local
            int i = 0;
            using (MySqlConnection conexionM = new MySqlConnection(cadena))
            {
                conexionM.Open();
                // Truncation leaves only this run's rows in the staging table. This step is
                // outside any try, so a failure here ends the program with an unhandled exception.
                using (MySqlCommand comandoM = new MySqlCommand("truncate table actualiza_inventario", conexionM))
                {
                    comandoM.CommandType = CommandType.Text;
                    comandoM.ExecuteNonQuery();
                    log.Add("Truncado de tabla");
                }
            }

            //Paso 3. Consultamos existencias
            string Query;
            if (ambiente == 0)
            {
                if(articulos.Trim() == "")
                {
                    // isnull turns a NULL royalty into 0, and step 5 later marks a 0 as out of
                    // stock.
                    Query = "Select t.title_id as sku, isnull(t.royalty,0) as Disponible from titles t ";
                }else
                {
                    Query = "Select t.title_id as sku, isnull(t.royalty,0) as Disponible from titles t " +
                   "   where len(t.title_id)>0 and t.title_id in (" + articulos + ");";
                }
               
            }
            else {
                if(articulos.Trim() == "")
                {
                    // Available quantity is summed per article across both listed warehouses, so
                    // one row comes back per article.
                    Query = "select ArtDisponible.Articulo as sku, sum(ArtDisponible.Disponible) " +
                        "   from ArtDisponible JOIN Art on ArtDisponible.Articulo = Art.Articulo " +
                        "   where Empresa = 'AMSPS' AND ArtDisponible.Almacen in ('AMS', 'AMSWEB') " +
                        " AND WMostrar = 1 " +
                         " Group by  ArtDisponible.Articulo;"
                    ;
                }else
                    Query = "select ArtDisponible.Articulo as sku, sum(ArtDisponible.Disponible) " +
                        "   from ArtDisponible JOIN Art on ArtDisponible.Articulo = Art.Articulo " +
                        "   where Empresa = 'AMSPS' AND ArtDisponible.Almacen in ('AMS', 'AMSWEB') AND WMostrar = 1 " +
                        "   and ArtDisponible.Articulo in (" + articulos + ")" + 
                         "Group by  ArtDisponible.Articulo;"
                    ;
            }
            
            log.Add(Query); log.Add("Consulta de existencias");
            using (SqlConnection conexionE = new SqlConnection(cadenaS))
            {
                log.Add("Apertura de conexión");
                conexionE.Open();
                using (SqlCommand comandoE = new SqlCommand(Query, conexionE))
                {
                    log.Add("Apertura de comando");
                    using (SqlDataReader rdrE = comandoE.ExecuteReader())
                    {
                        log.Add("Apertura de reader");
                        while (rdrE.Read())
                        {
                            // Column 0 must be a string type, or GetString throws.
                            string sku = rdrE.GetString(0);
                            log.Add(sku);
                            // The value goes through its text form, so any numeric column type can
                            // be read. The text is parsed with the current culture's number
                            // format.
                            double exist = double.Parse(rdrE.GetValue(1).ToString());
                            log.Add(exist.ToString());

                            //Paso 4. Insertamos registro
                            using (MySqlConnection conexionM = new MySqlConnection(cadena))
                            {
                                conexionM.Open();

                                try
                                {
                                    Query = "  INSERT INTO actualiza_inventario (sku, cantidad)";
                                    Query += "	VALUES ";
                                    Query += "(@sku, @cantidad);";
                                    log.Add(Query);
                                    using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                                    {
                                        comandoM.CommandType = CommandType.Text;
                                        // The sku is trimmed before staging, so the lookup in step
                                        // 5 matches on the trimmed value.
                                        comandoM.Parameters.AddWithValue("@sku", sku.Trim());
                                        comandoM.Parameters.AddWithValue("@cantidad", exist);
                                        comandoM.ExecuteNonQuery();
                                        i++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                                    return;
                                }
                                
                            }
                        }

                    }
                }
            }
            // i counts only successful inserts, because any failed insert returned before reaching
            // this line.
            log.Add(i.ToString() + " registo(s) insertados");

            //Paso 5. Actualizamos Existencias

            using (MySqlConnection conexionM = new MySqlConnection(cadena))
            {
                //Leemos registros
                i = 0;
                conexionM.Open();
                // The re-read fills the lists, with i counting staged rows. Order by 1 only
                // makes the processing order repeatable.
                Query = "Select sku, cantidad from actualiza_inventario order by 1 asc;";
                using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                {
                    using (MySqlDataReader rdrM = comandoM.ExecuteReader())
                    {
                        while (rdrM.Read())
                        {
                            // GetDouble reads the cantidad column as written in step 4.
                            SKU.Add(rdrM.GetString(0));
                            existencias.Add(rdrM.GetDouble(1));
                            i++;
                        }
                    }
                }
            }

            //Obtenemos ids a actualizar
            int j = 0;
            // Each staged sku is looked up separately. A sku with no product row adds nothing, and
            // a sku matching two rows adds two entries. The lists id, sta and cant grow together,
            // so index r refers to the same product in all three. j holds their common length.
            for (int s = 0; s < i; s++)
            {
                using (MySqlConnection conexionM = new MySqlConnection(cadena))
                {
                    //Leemos registros
                    conexionM.Open();
                    //Consultamos si existe el sku
                    Query = "Select product_id, sku from wp_wc_product_meta_lookup where sku = @sku;";
                    using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                    {
                        comandoM.Parameters.AddWithValue("@sku", SKU[s]);
                        using (MySqlDataReader rdrM = comandoM.ExecuteReader())
                        {
                            while (rdrM.Read())
                            {
                                id.Add(rdrM.GetString(0));
                                // Only an exact 0 gives "outofstock". For example, 0 gives
                                // outofstock, while 3 and -1 both give instock.
                                sta.Add(existencias[s] == 0 ?  "outofstock" : "instock");
                                cant.Add(existencias[s]);
                                j++;
                            }
                        }
                    }
                }
            }

            //Actualizamos registros
            int k = 0;
            // Each product gets its three updates on one connection, with no transaction around
            // them. If the second or third update fails, the earlier ones stay applied. The error
            // is logged and the method returns, leaving the remaining products unchanged and
            // skipping the final count.
            for (int r = 0; r < j; r++)
            {
                using (MySqlConnection conexionM = new MySqlConnection(cadena))
                {

                    try
                    {
                        conexionM.Open();

                        // The lookup table holds both the quantity and the status string for the
                        // product id.
                        Query = "Update wp_wc_product_meta_lookup set stock_quantity = @cantidad" + 
                            ",  stock_status =  @estado " +   
                            " where product_id = @id;";
                        using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                        {
                            comandoM.CommandType = CommandType.Text;
                            comandoM.Parameters.AddWithValue("@cantidad", cant[r]);
                            comandoM.Parameters.AddWithValue("@estado", sta[r]);
                            comandoM.Parameters.AddWithValue("@id", id[r]);
                            comandoM.ExecuteNonQuery();
                        }
                        log.Add("----------");
                        log.Add(Query);

                        // The quantity is also written to the _stock meta entry, so both stores
                        // hold the same value.
                        Query = "Update wp_postmeta set meta_value = @cantidad" + 
                            "  where post_id = @id " + 
                            "  and meta_key = '_stock'";
                        using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                        {
                            comandoM.CommandType = CommandType.Text;
                            comandoM.Parameters.AddWithValue("@cantidad", cant[r]);
                            comandoM.Parameters.AddWithValue("@id", id[r]);
                            comandoM.ExecuteNonQuery();
                        }
                        log.Add(Query);

                        // The status string from sta goes into the _stock_status meta entry,
                        // matching the stock_status column set above.
                        Query = "Update wp_postmeta set meta_value = @estado " +
                            "  where post_id = @id " +
                            "  and meta_key = '_stock_status'";
                        using (MySqlCommand comandoM = new MySqlCommand(Query, conexionM))
                        {
                            comandoM.CommandType = CommandType.Text;
                            comandoM.Parameters.AddWithValue("@estado", sta[r]);
                            comandoM.Parameters.AddWithValue("@id", id[r]);
                            comandoM.ExecuteNonQuery();
                        }
                        log.Add(Query);

                        // k counts products whose three updates all ran. An update that matches no
                        // row still counts.
                        k++;
                    }
                    catch (Exception ex)
                    {
                        log.Add("Error " + ex.Source + ", Descripción " + ex.Message);
                        return;
                    }
                }//Fin using
            }//Fin For


            // k can exceed the number of staged rows when one sku maps to several product ids.
            log.Add(k.ToString() + " registo(s) actualizados");
            log.Add("Fin de Proceso\n");
        }
    }//Fin clase
}//Fin de Namespace
