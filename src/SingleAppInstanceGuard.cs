/*
 * Detects another running copy of an application through a named system mutex, and stores the
 * result in a static flag that is read after Create.
 */
using System.Threading;

class SingleAppInstanceGuard
{
    static bool m_bIsTheOnlyInstance;
    private static Mutex m_SingleAppInstanceMutex;

    //
    //Creates application instance guard.
    //
    public static void Create(string appCodeName, string appSpecificGuid)
    {
        bool createdNew;
        // The name is "code-guid"; createdNew is false when a mutex with that name already exists.
        m_SingleAppInstanceMutex = new Mutex(true, string.Format("{0}-{1}", appCodeName, appSpecificGuid), out createdNew);
        
        IsTheOnlyInstance = createdNew;
    }

    public static bool IsTheOnlyInstance
    {
        get
        {
            return m_bIsTheOnlyInstance;
        }

        set
        {
            m_bIsTheOnlyInstance = value;
        }
    }

}
