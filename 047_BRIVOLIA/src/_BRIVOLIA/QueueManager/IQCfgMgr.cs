/*
 * Configuration access for the queue manager. It covers startup and stopping, and reads global,
 * tenant and per-queue parameters, each with a default. It also registers callbacks for DN
 * configuration and registration changes, and sends named commands with arguments to the phone
 * system.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using _BRIVOLIA.QueueManager.Misc;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
    public interface IQCfgMgr
    {
        bool IsCCE();
        event Action<OMNotificationRecord> OnDnUpdateNotProcessed;
        int GetGlobalParamInt(string param_name, int def_val);
        string GetQCfgParam(Queue q, string name, string def_val);
        Queue[] GetQCfgs();
        int GetTenantParamInt(string param_name, int def_val);
        bool Initialize();
        bool InvokePBXCommand(string cmd, Dictionary<string, string> cmd_args);
        void MonitorDNCfg(int dnid, Action<Record_Action, int> callback);
        void MonitorRegistration(DN dn, Action<bool> func);
        void RemoveMonitorDNCfg(int dnid);//fro deleted DN
        void Stop();
        void Subscribe();
    }
}
