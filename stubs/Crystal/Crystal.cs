// Stand-in for Crystal Reports (CrystalDecisions), a report renderer that cannot run here. Only the
// members ProjBasePage.ExportCrystalReport calls. Load needs the .rpt file to exist; ExportToStream
// writes a one-page PDF listing the report's name, its parameters and its data rows; Close and
// Dispose drop the loaded report.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType
    {
        PortableDocFormat = 5,
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private string m_Path;
        private DataTable m_Data;
        private readonly List<string> m_Params = new List<string>();

        public void Load(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Load report failed: " + filename);
            this.m_Path = filename;
        }

        public void Close()
        {
            this.m_Path = null;
            this.m_Data = null;
            this.m_Params.Clear();
        }

        public void Dispose()
        {
            this.Close();
        }

        public void SetDataSource(DataTable dataTable)
        {
            this.m_Data = dataTable;
        }

        /// <summary>
        /// Each call appends a line, so setting one name twice lists both values. Crystal Reports
        /// instead replaces the parameter's current value.
        /// </summary>
        public void SetParameterValue(string name, object val)
        {
            this.m_Params.Add(name + " = " + val);
        }

        public Stream ExportToStream(CrystalDecisions.Shared.ExportFormatType formatType)
        {
            List<string> lines = new List<string>();
            lines.Add(Path.GetFileName(this.m_Path));
            lines.AddRange(this.m_Params);
            if (this.m_Data != null)
            {
                foreach (DataRow dr in this.m_Data.Rows)
                    lines.Add(string.Join(" | ", Array.ConvertAll(dr.ItemArray, o => o.ToString())));
            }
            StringBuilder content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
            foreach (string line in lines)
                content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            content.Append("ET");

            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + Encoding.UTF8.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            MemoryStream ms = new MemoryStream();
            StreamWriter w = new StreamWriter(ms, new UTF8Encoding(false));
            w.Write("%PDF-1.4\n");
            List<long> offsets = new List<long>();
            for (int i = 0; i < objects.Length; i++)
            {
                w.Flush();
                offsets.Add(ms.Position);
                w.Write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            w.Flush();
            long xref = ms.Position;
            w.Write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets)
                w.Write(offset.ToString("0000000000") + " 00000 n \n");
            w.Write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            w.Flush();
            ms.Position = 0;
            return ms;
        }
    }
}
