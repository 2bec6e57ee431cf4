/*
 * Sends the options program's pipe requests to a started service, and checks a device list rebuild
 * that keeps the flags other programs set. Both classes join the "BackupServer" collection, so
 * xUnit runs them one at a time with the other tests that use the service pipe and the device list
 * file. The pipe test polls the Mono registry file the server writes for the autorun policy, then
 * waits for the driver rollback reply. The device test writes a device list and rebuilds it
 * through DeviceList. It then parses the rewritten file with BackupSettings' Devices.CreateDevice
 * to check that the numbers come back as that program reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BackupUtilities;
using Tests.PasswordPromptTests;
using Xunit;

namespace Tests.BackupOptionsTests
{
    [Collection("BackupServer")]
    public class BackupOptionsPipeTests
    {
        [Fact]
        public void ServerSetsAutorunPoliciesAndAnswersTheDriverRollback()
        {
            // The shared helpers give a licensed home folder, a running server and a client whose
            // replies go into the queue.
            string home = BackupServerTests.BackupServerTests.LicenceStepHome(30);
            Process server = BackupServerTests.BackupServerTests.StartServer(home);
            var replies = new BlockingCollection<PipeServer.MessageStruct>();
            PipeClient client = BackupServerTests.BackupServerTests.Connect(replies);
            try
            {
                // run on connect off: the server turns AutoPlay off in the (Mono) registry of its user
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.ToggleAutorun, message = "/False" });
                // The registry file lies under home, so the server writes its Mono registry there.
                string policies = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/policies/explorer/values.xml");
                // Polls up to 20 times at half-second intervals, about 10 seconds, until the value
                // name appears in the file.
                for (int tries = 0; tries < 20 && !(File.Exists(policies) && File.ReadAllText(policies).Contains("NoDriveTypeAutorun")); tries++)
                {
                    Thread.Sleep(500);
                }
                // The value must be stored with type int and the value 12.
                Assert.Matches("name=\"NoDriveTypeAutorun\"\\s+type=\"int\">12<", File.ReadAllText(policies));

                // the uninstall button's request is answered with the reply 011 waits for
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.RollbackDriver, message = "USBSTOR#Disk&Ven_X#0001#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}" });
                PipeServer.MessageStruct reply;
                // The first reply within 10 seconds must be RollbackDriverDone; its message is not
                // checked.
                Assert.True(replies.TryTake(out reply, 10000));
                Assert.Equal(PipeServer.MessageFlag.RollbackDriverDone, reply.id);
            }
            finally
            {
                // The server is stopped in finally so that a failed assertion does not leave it
                // holding the pipe; the test waits up to 20 seconds for it to exit.
                client.SendMessage(new PipeServer.MessageStruct { id = PipeServer.MessageFlag.StopAllServices, message = "" });
                server.WaitForExit(20000);
            }
        }
    }
}

namespace Tests.BackupOptionsTests
{
    // The device list file is shared with the server tests
    [Collection("BackupServer")]
    public class DeviceListDriverTests
    {
        // The server's rebuild keeps what the programs set (driver, auto launch) and writes the
        // numbers as BackupSettings (008) reads them: capacity in sectors, capacitystr in bytes
        [Fact]
        public void DriverFlagOfTheFlashBootDeviceSurvivesARebuildOfTheList()
        {
            // Capacity 1DCD650, usedspace 1000 and bytespersector 200 are hex text, and autolaunch
            // and driverinstall are both set to 1.
            File.WriteAllText(Logging.GetDeviceListPath(), "<devicelist><devicecount>1</devicecount><device><deviceid>USBSTOR#Disk&amp;Ven_X#0001#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}</deviceid>" +
                "<alternateid></alternateid><signature>0x0000CAFE</signature><model>Flash</model><driveletters>F</driveletters><capacity>1DCD650</capacity><bytespersector>200</bytespersector>" +
                "<schedulestring></schedulestring><usedspace>1000</usedspace><type>1</type><connected>1</connected><disabledevice>0</disabledevice><autolaunch>1</autolaunch><driverinstall>1</driverinstall>" +
                "<source>0</source><backup>0</backup><vhdhostcap>0</vhdhostcap></device></devicelist>");
            // rebuilding lists the disks again (none here) and rewrites the file
            DeviceList devices = new DeviceList(true, new Logging(Logging.LogFile.Options));
            // The driver flag from the old file survives the rebuild, though no disk is listed.
            Assert.True(devices.HasDriverInstalled);
            Assert.Equal("USBSTOR#Disk&Ven_X#0001#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}", devices.GetDeviceListDevices().Find(device => device.IsDriverInstalled).accessString);
            // 16 GB: the launcher's byte text, and 008's sectors
            Assert.Equal("16,000,000,000", devices["0x0000CAFE"].capacity);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(Logging.GetDeviceListPath());
            System.Xml.XmlNode node = doc.DocumentElement["device"];
            // Every field is read by name, including capacitystr, writecache and interface, which
            // the written file lacked, so the rebuild has to add them or InnerText throws.
            BackupSettings.Model.Devices read = BackupSettings.Model.Devices.CreateDevice(node["deviceid"].InnerText, node["alternateid"].InnerText, node["signature"].InnerText, node["model"].InnerText,
                node["driveletters"].InnerText, node["capacity"].InnerText, node["capacitystr"].InnerText, node["bytespersector"].InnerText, node["schedulestring"].InnerText, node["writecache"].InnerText,
                node["usedspace"].InnerText, node["interface"].InnerText, node["type"].InnerText, node["connected"].InnerText, node["disabledevice"].InnerText, node["autolaunch"].InnerText,
                node["driverinstall"].InnerText, node["source"].InnerText, node["backup"].InnerText, node["vhdhostcap"].InnerText, "0");
            // 0x1DCD650 is 31,250,000 sectors, and times 0x200 (512) bytes that makes
            // 16,000,000,000 bytes, matching the capacity text checked above.
            Assert.Equal(31250000UL, read.DeviceCapacity);
            Assert.Equal(16000000000UL, read.DeviceCapacity * read.DeviceBytesPerSector);
            // The usedspace text "1000" read as hex gives 0x1000, that is 4096.
            Assert.Equal(0x1000UL, read.DeviceUsedSpace);
            Assert.True(read.DeviceAutoLaunch);
        }
    }
}
