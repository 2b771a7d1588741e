namespace Hermes.MSSql.dbinit
{
    public class MSSqlDbInitOptions
    {

        /// <summary>
        /// Each entry is added to role r_hermes after the schema scripts run; null means no members
        /// are added.
        /// </summary>
        public string[] AddHermesRoleMembers;

        /// <summary>
        /// Force update of stored procedures
        /// </summary>
        public bool ForceUpdateProcs;

        /// <summary>
        /// After doing the upgrade, roll back the transaction (for testing)
        /// </summary>
        public bool ForceRollback;

    }

}
