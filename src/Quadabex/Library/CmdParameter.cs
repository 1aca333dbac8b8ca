using System.Data;

namespace Quadabex.Library
{
    /// <summary>
    /// A command parameter; output values are copied back into Value.
    /// </summary>
    public class CmdParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public SqlDbType? SqlDbParamType { get; set; }

        public int Size { get; set; }

        public ParameterDirection? ParamDirection { get; set; }
    }
}
