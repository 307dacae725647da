/*
 * Exposes the sync as a plugin executor: each Execute call builds a fresh OracleHelper, which
 * reloads the config, runs one full sync and logs any exception instead of rethrowing it.
 */
using System;
using IExecutantLib;
using LogHelpler;


namespace OraSyner
{
    [IxdatiaExecutor(Name = "IVR同步器", Guid = "{97CAFB4A-A5EB-40df-8DA2-A979C4622C51}", Description = "用于运维的IVR数据同步")]
    public class Executor : IExecutor
    {
        //日志操作类
        Loger log = new Loger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);  
        public void Execute()
        {         
            try
            {
                OracleHelper oh = new OracleHelper();
                oh.Syn(); 
            }
            catch (Exception e)
            {
                log.LogError(e);
            }
        }
    }
}
