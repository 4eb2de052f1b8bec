/*
 * Round-trips heartbeat data and heartbeat response data through versioned Normalize and
 * DeNormalize, and heartbeat data through a protocol command line. Which fields survive depends on
 * the version string, and the assertions follow that per version. Data gives one fully filled
 * instance that the heartbeat tests share.
 */
using System;
using System.Linq;
using MELTARO.Agent.FR.Declarations;
using MELTARO.DALDEVEX.Common.Protocol;
using Universal.Common.Collections;
using Xunit;

namespace DALDEVEX.Tests.Common
{
    public class DeclarationsTests
    {
        /// <summary>
        /// A non-zero offset shows that the offset survives the round trip, not just the instant.
        /// </summary>
        private static readonly DateTimeOffset Time = new DateTimeOffset(2024, 1, 5, 10, 0, 0, TimeSpan.FromHours(1));

        private static HeartbeatData Data()
        {
            // A multi-line response, a public value containing a space and binary master data
            // check the fields that are hardest to encode.
            return new HeartbeatData
                   {
                       CurrentSystemTime = Time, PackageVersion = "R1.2", QueueLength = 3, CloudCommandResponse = "line1\nline2",
                       PublicData = new SerializableDictionary<string, string> { { "CIP", "K*" }, { "NOTE", "a b" } },
                       EnvironmentInformation = "env", SupportedResponseVersion = "5", CompressedMasterDat = new byte[] { 1, 2, 3 }
                   };
        }

        [Theory]
        [InlineData("2")]
        [InlineData("3")]
        [InlineData("4")]
        [InlineData("5")]
        [InlineData("6")]
        [InlineData("7")]
        public void HeartbeatDataNormalizesAndDenormalizes(string version)
        {
            // Time, version, queue length and public data must survive at every version from 2 to
            // 7.
            var back = HeartbeatData.DeNormalize(Data().Normalize(version));

            Assert.Equal(Time, back.CurrentSystemTime);
            Assert.Equal("R1.2", back.PackageVersion);
            Assert.Equal(3, back.QueueLength);
            Assert.Equal("a b", back.PublicData["NOTE"]);
            // The newer fields are checked only at version 7; lower versions make no claim about
            // them.
            if (version == "7")
            {
                Assert.Equal("line1\nline2", back.CloudCommandResponse);
                Assert.Equal("env", back.EnvironmentInformation);
                Assert.Equal("5", back.SupportedResponseVersion);
                Assert.Equal(new byte[] { 1, 2, 3 }, back.CompressedMasterDat);
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        [InlineData("3")]
        [InlineData("4")]
        [InlineData("5")]
        public void HeartbeatResponseDataNormalizesAndDenormalizes(string version)
        {
            var data = new HeartbeatResponseData
                       {
                           CurrentSystemTime = Time, PackageLink = "link", PackageVersion = "R1.3", PackageHash = "hash", PackageSize = 42,
                           UpdateHoldUntil = Time.AddDays(1), PackageState = 2, CloudCommand = "cmd",
                           FriendRegisterReferenceXml = new byte[] { 7 }, FriendRegisterAttachmentXml = new byte[] { 8, 9 }
                       };

            var back = HeartbeatResponseData.DeNormalize(data.Normalize(version));

            Assert.Equal(new object[] { Time, "hash", 42, Time.AddDays(1) }, new object[] { back.CurrentSystemTime, back.PackageHash, back.PackageSize, back.UpdateHoldUntil });
            // Version 1 carries the package link, while later versions are checked for the package
            // version.
            Assert.Equal(version == "1" ? "link" : "R1.3", version == "1" ? back.PackageLink : back.PackageVersion);
            // String comparison of single digits orders them numerically: package state survives
            // from "3" on and reads 0 before that.
            Assert.Equal(version.CompareTo("3") >= 0 ? 2 : 0, back.PackageState);
            Assert.Equal(version.CompareTo("4") >= 0 ? "cmd" : null, back.CloudCommand);
            // Attachment XML survives only at version 5 and is null below.
            Assert.Equal(version == "5" ? new byte[] { 8, 9 } : null, back.FriendRegisterAttachmentXml);
        }

        [Fact]
        public void HeartbeatGoesThroughTheHeartbeatCommandLine()
        {
            var data = Data();
            // An empty response checks that "" comes back as "" and not as null.
            data.CloudCommandResponse = "";
            // After the round trip only CIP and NOTE remain, so the key starting with ^ is left
            // out of the command line.
            data.PublicData["^HIDDEN"] = "x";

            var line = data.ToInternalCommand("SUB1").CompleteLine;
            // CompleteLine gets a CRLF so it parses as a complete client line.
            var cmd = Parser.ParseClientCommand(line + "\r\n", out _);
            var back = new HeartbeatData();
            var subId = back.FromInternalCommand(cmd);

            Assert.Equal("SUB1", subId);
            Assert.Equal(Time, back.CurrentSystemTime);
            Assert.Equal("R1.2", back.PackageVersion);
            Assert.Equal(3, back.QueueLength);
            Assert.Equal("", back.CloudCommandResponse);
            Assert.Equal(new[] { "CIP", "NOTE" }, back.PublicData.Keys.OrderBy(k => k));
            Assert.Equal("a b", back.PublicData["NOTE"]);
            // A command with another code is not taken as a heartbeat and gives null instead of a
            // sub-id.
            Assert.Null(back.FromInternalCommand(new Command { Code = "STATE" }));
        }
    }
}
