using System;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Bus de eventos estático: notifica a las ventanas suscritas
    /// cuando se guardan registros nuevos de los formatos 606 y 607,
    /// indicando el mes y el año afectados.
    /// Un handler que falla no impide que se ejecuten los demás.
    /// </summary>
    public static class FiscalDataEvents
    {
        /// <summary>
        /// A static event keeps every subscriber alive until it unsubscribes. A closed window that
        /// never unsubscribes keeps receiving calls.
        /// </summary>
        public static event Action<int, int> Formato606Saved;
        public static event Action<int, int> Formato607Saved;

        public static void RaiseFormato606Saved(int mes, int ano)
        {
            // Passing the event copies its current immutable invocation list. Subscriptions
            // changed during the raise do not affect this round.
            Raise(Formato606Saved, mes, ano);
        }

        public static void RaiseFormato607Saved(int mes, int ano)
        {
            Raise(Formato607Saved, mes, ano);
        }

        private static void Raise(Action<int, int> handlers, int mes, int ano)
        {
            if (handlers == null) return;
            // Handlers run one by one, synchronously, on the caller's thread. A failing one is
            // only written to debug output.
            foreach (var d in handlers.GetInvocationList())
            {
                try { ((Action<int, int>)d).Invoke(mes, ano); }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        "FiscalDataEvents: " + ex.Message);
                }
            }
        }
    }
}
