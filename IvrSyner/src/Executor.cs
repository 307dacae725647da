/*
 * Plugin entry point that runs one full sync pass; any exception, including a missing
 * configuration file, is logged here instead of escaping to the host.
 */
using System;
using IExecutantLib;
using LogHelpler;
using System.Reflection;

namespace IvrSyner
{
    [IxdatiaExecutor(Description = "用于运维的IVR数据同步", Name = "IVR同步器", Guid = "{97CAFB4A-A5EB-40df-8DA2-A979C4622C51}")]
    public class Executor : IExecutor
    {
        Loger log = new Loger(MethodInfo.GetCurrentMethod().DeclaringType);

        public void Execute()
        {
            try
            {
                OracleHelper helper = new OracleHelper();
                helper.Syn();
            }
            catch (Exception e)
            {
                log.LogError(e);
            }
        }




    }
}
