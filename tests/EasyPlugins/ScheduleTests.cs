/*
 * Covers the life of a scheduled trigger through ScenarioHost.Run, which runs XML commands in
 * order and returns a scenario whose records can be queried. Each test creates a trigger from
 * ScheduledTrigger, then runs the pending jobs at a chosen simulated time or changes or deletes
 * the trigger first. The tests check the ep_scheduledtrigger record, its asyncoperation job, the
 * tasks the action created and the trigger's ep_active flag.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace EasyPlugins.Tests
{
    /// <summary>
    /// A scheduled trigger plans a schedule record and a bulk-delete job; the job's deletion of
    /// the record at its start runs the trigger's actions.
    /// </summary>
    public class ScheduleTests
    {
        /// <summary>
        /// Builds one create command for an ep_fieldtrigger under ref 't', with fixed period
        /// fields, an empty rule list and one action that creates a task with subject "tick"; only
        /// ep_isperiodic and ep_startdate vary.
        /// </summary>
        private static string ScheduledTrigger(bool periodic, string start)
        {
            return "<create entity='ep_fieldtrigger' ref='t'><string name='ep_name'>Tick</string><string name='ep_entity'>None</string>"
                + "<int name='ep_triggertype'>1</int><bool name='ep_active'>true</bool><bool name='ep_isperiodic'>" + (periodic ? "true" : "false") + "</bool>"
                + "<int name='ep_period'>1</int><int name='ep_periodunit'>2</int><datetime name='ep_startdate'>" + start + "</datetime>"
                + "<string name='ep_rulesxml'><![CDATA[<ArrayOfCrmRule />]]></string>"
                + "<string name='ep_actionsxml'><![CDATA[<ArrayOfCrmAction>" + ScenarioHost.CreateAction("task", ScenarioHost.Field("subject", "String", "\"tick\"")) + "</ArrayOfCrmAction>]]></string></create>";
        }

        /// <summary>
        /// Single throws unless exactly one ep_scheduledtrigger exists, so each call also checks
        /// that a trigger never ends up with two schedules.
        /// </summary>
        private static Entity Schedule(CrmHost.Scenario scenario)
        {
            return scenario.All("ep_scheduledtrigger").Single();
        }

        [Fact]
        public void APeriodicTriggerRunsAtItsStartThenPlansTheNextPeriod()
        {
            // The jobs run a minute before the start, so the schedule and its job should exist
            // while no task has been created yet.
            var scenario = ScenarioHost.Run(ScheduledTrigger(true, "2020-01-01T08:00:00Z"), "<runjobs at='2020-01-01T07:59:00Z' />");
            var schedule = Schedule(scenario);
            // DateTime equality compares ticks and ignores Kind, so this unspecified-kind value
            // matches the UTC start given above.
            Assert.Equal(new DateTime(2020, 1, 1, 8, 0, 0), schedule["ep_startdate"]);
            Assert.Equal(scenario.Refs["t"].ToString(), schedule["ep_triggerid"]);
            // ep_jobid holds the job's id as a string, so it is parsed back to a Guid before the
            // lookup.
            var job = scenario.Server.Find("asyncoperation", Guid.Parse((string)schedule["ep_jobid"]));
            Assert.Equal(10, ((OptionSetValue)job["statuscode"]).Value);
            Assert.Empty(scenario.All("task"));

            // The next start is taken from the wall clock rather than the stored start, so the
            // test brackets it between the time before and after the run, plus one day, with a
            // minute of slack on each side.
            var before = DateTime.UtcNow;
            scenario = ScenarioHost.Run(ScheduledTrigger(true, "2020-01-01T08:00:00Z"), "<runjobs at='2020-01-01T08:00:00Z' />");

            Assert.Equal("tick", scenario.All("task").Single()["subject"]);
            var next = (DateTime)Schedule(scenario)["ep_startdate"];
            Assert.InRange(next, before.AddDays(1).AddMinutes(-1), DateTime.UtcNow.AddDays(1).AddMinutes(1));
            // A periodic trigger stays active after it fires.
            Assert.Equal(true, scenario.All("ep_fieldtrigger").Single()["ep_active"]);
        }

        [Fact]
        public void AOneOffTriggerIsDeactivatedAfterItsRun()
        {
            var scenario = ScenarioHost.Run(ScheduledTrigger(false, "2020-01-01T08:00:00Z"), "<runjobs at='2020-01-01T08:00:00Z' />");
            Assert.Single(scenario.All("task"));
            Assert.Equal(false, scenario.All("ep_fieldtrigger").Single()["ep_active"]);
        }

        [Fact]
        public void AScheduleDeletedBeforeItsStartFiresNothingAndIsPlannedAgain()
        {
            // The jobs run at the simulated start, but that start is still ahead of the real
            // clock, so the test expects no task and a schedule kept at the same start date.
            var scenario = ScenarioHost.Run(ScheduledTrigger(true, "2999-01-01T08:00:00Z"), "<runjobs at='2999-01-01T08:00:00Z' />");
            Assert.Empty(scenario.All("task"));
            Assert.Equal(new DateTime(2999, 1, 1, 8, 0, 0), Schedule(scenario)["ep_startdate"]);
        }

        [Fact]
        public void DeletingTheTriggerRemovesItsScheduleWithoutFiring()
        {
            // The trigger is deleted before the jobs run, so no schedule remains for them to fire.
            var scenario = ScenarioHost.Run(ScheduledTrigger(true, "2020-01-01T08:00:00Z"), "<delete entity='ep_fieldtrigger' ref='t' />", "<runjobs at='2020-01-01T08:00:00Z' />");
            Assert.Empty(scenario.All("ep_scheduledtrigger"));
            Assert.Empty(scenario.All("task"));
        }

        [Fact]
        public void ChangingTheTriggerMovesItsSchedule()
        {
            var scenario = ScenarioHost.Run(ScheduledTrigger(true, "2020-01-01T08:00:00Z"),
                "<update entity='ep_fieldtrigger' ref='t'><datetime name='ep_startdate'>2021-06-01T00:00:00Z</datetime></update>");
            // The expected value is midnight of the new start date, showing that the update
            // replaced the schedule's start rather than adding a second schedule.
            Assert.Equal(new DateTime(2021, 6, 1), Schedule(scenario)["ep_startdate"]);
        }
    }
}
