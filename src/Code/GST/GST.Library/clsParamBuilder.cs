/*
 * Each Add appends a row of name, direction as an integer and value to one PARAM table. Render
 * serializes that table together with its schema, which gives the reader back the column types.
 */
using System.Data;
using System.IO;

namespace GST.Library
{
    // 저장 프로시저 파라미터를 XML 문자열로 만들어 서비스에 넘긴다 (DZService.SelectData 가 다시 읽는다)
    public class clsParamBuilder
    {
        public enum BuilderParamType
        {
            SP
        }

        private DataTable dtParam = new DataTable("PARAM");

        public clsParamBuilder(BuilderParamType type)
        {
            dtParam.Columns.Add("NAME", typeof(string));
            dtParam.Columns.Add("DIRECTION", typeof(int));
            // VALUE is a string column, so every value is stored as text and reaches the procedure
            // as a string.
            dtParam.Columns.Add("VALUE", typeof(string));
        }

        public void Add(string name, ParameterDirection direction, int size, byte precision, byte scale, SqlDbType type, object value)
        {
            dtParam.Rows.Add(name, (int)direction, value);
        }

        public string Render()
        {
            StringWriter writer = new StringWriter();
            // WriteSchema embeds the column definitions, so ReadXml restores DIRECTION as an
            // integer instead of inferring text.
            dtParam.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }
    }
}
