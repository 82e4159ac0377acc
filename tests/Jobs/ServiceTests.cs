/*
 * Drives the service's timer jobs directly through reflection. Service puts the harness's
 * TapiClientManager into the service's private _daten field and subscribes its private handlers to
 * the manager's two timer events. Elapsed invokes a private timer handler as the timer would. The
 * tests cover a newcrmfetch rebuilding the phone index, the refresh timer picking up a changed
 * number, and the licence watchdog falling back to the demo version.
 */
using System;
using System.Linq;
using System.Reflection;
using CrmTapiManager;
using Microsoft.Xrm.Sdk;
using Xunit;
using static CRMTapiInterface.Tests.Jobs.IncallTests;

namespace CRMTapiInterface.Tests.Jobs
{
    /// <summary>The jobs the service (CRMTapiManagerService) runs on its timers, on the manager it was handed.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Both flags are needed to find the private instance fields and methods of the service.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>The service over the harness' manager, its refresh timer subscribed as its Start does.</summary>
        private static CRMTapiManagerService.CrmTapiManager Service(Manager manager)
        {
            var service = new CRMTapiManagerService.CrmTapiManager();
            // GetField returns null if the field name changes, and SetValue then throws.
            typeof(CRMTapiManagerService.CrmTapiManager).GetField("_daten", Private).SetValue(service, manager.Daten);
            foreach (string name in new[] { "StartTelephonnumberRefreshTimer", "StopTelephonnumberRefreshTimer" })
            {
                EventInfo e = typeof(TapiClientManager).GetEvent(name);
                // The handler is named "_daten_" plus the event name and bound to this service
                // instance, so events raised by the manager reach this service.
                e.AddEventHandler(manager.Daten, Delegate.CreateDelegate(e.EventHandlerType, service, typeof(CRMTapiManagerService.CrmTapiManager).GetMethod("_daten_" + name, Private)));
            }
            return service;
        }

        private static void Elapsed(CRMTapiManagerService.CrmTapiManager service, string timer)
            => typeof(CRMTapiManagerService.CrmTapiManager).GetMethod(timer, Private).Invoke(service, new object[] { null, null });

        [Fact]
        public void NewCrmFetchRebuildsTheIndexAndAContactAddedMeanwhileIsFound()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (Peer connector = Register(manager, "Line 201"))
            using (Peer client = Client(manager, Manager.Anna, "Line 201"))
            {
                // The return value is unused; the call only subscribes the service's handlers to
                // the manager's events.
                Service(manager);
                // The contact is created after the phone index was built, so only a rebuild can
                // find it.
                manager.Crm.Create(new Entity("contact") { ["fullname"] = "Nina Neumann", ["telephone1"] = "+49 30 9998877" });
                client.Send("newcrmfetch", ("command", "newcrmfetch"));
                Assert.NotNull(client.Next("newcrmfetchinitack"));
                // The rebuild runs on another thread; the key is the number with plus sign and
                // spaces removed.
                Manager.Until(() => ManagerIndex(manager).ContainsKey("49309998877"));
                connector.Send("incall", ("line", "Line 201"), ("callerNumber", "+49309998877"), ("calledNumber", "201"), ("callIdentity", "c5"));
                Assert.Equal("Nina Neumann", (string)client.Next("incall").Element("founds").Element("found").Element("name"));
            }
        }

        private static System.Collections.Generic.SortedList<string, System.Collections.Generic.List<TapiClientManager.TelephonNumberItems>> ManagerIndex(Manager manager)
            => CRMTapiInterface.Tests.Manager.ManagerStartTests.Index(manager.Daten);

        [Fact]
        public void RefreshTimerTakesChangedNumbersIntoTheIndex()
        {
            using (var manager = new Manager())
            {
                var service = Service(manager);
                manager.Crm.Update(new Entity("contact", new Guid("07e1b3c8-6d0f-4e87-8b9a-2c5d7f8e9a07")) { ["mobilephone"] = "+49 160 5554433" });
                // The handler runs synchronously here, so the index can be checked right after it
                // returns.
                Elapsed(service, "RefreshTelefonNumberTimerElapsed");
                // Single asserts the new number maps to exactly one record, the updated contact.
                Assert.Equal(new Guid("07e1b3c8-6d0f-4e87-8b9a-2c5d7f8e9a07"), ManagerIndex(manager)["491605554433"].Single().Id);
                Assert.StartsWith("Last update of phone numbers", manager.Daten.FetchStatus);
            }
        }

        [Fact]
        public void LicenceWatchdogFallsBackToTheDemoWhenTheLicenceHasExpired()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201"), (Manager.Ben, "Line 202"), (Manager.Carla, "Line 203")))
            {
                // the state an expiring licence leaves (no licence key can be valid here)
                manager.Daten.LizenzArt = TapiClientManager.LizenzType.Vollversion;
                // A ten-line licence that expired an hour ago; the refetch below still licenses
                // all three lines.
                manager.Daten.LizenzDaten = new LizenzDaten { Tapilines = 10, isExpirateDate = true, ExpiryDate = DateTime.Now.AddHours(-1) };
                manager.Daten.FetchTapiInterface(true, Guid.Empty, false, out _, out _, out _, out _);
                Assert.True(manager.Daten.TapiLines["Line 203"].licensed);

                // The watchdog sees the expired date, switches to the demo version, and keeps only
                // the first two lines licensed.
                Elapsed(Service(manager), "lizenzTimer_Elapsed");
                Assert.Equal(TapiClientManager.LizenzType.Demoversion, manager.Daten.LizenzArt);
                Assert.Equal(new[] { true, true, false }, new[] { "Line 201", "Line 202", "Line 203" }.Select(l => manager.Daten.TapiLines[l].licensed));
            }
        }
    }
}
