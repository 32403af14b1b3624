using CallFlow.CFD;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>A flow's components made by the call-flow module in the program's container and driven by posted call events.</summary>
public class FlowTests(CfdHostFixture host) : IClassFixture<CfdHostFixture>
{
    private static MenuComponent Menu(TestFlow flow)
    {
        var menu = flow.Create<MenuComponent>("menu");
        menu.InitialPrompts.Add(new AudioFilePrompt(() => "/prompts/welcome.wav"));
        menu.InitialPrompts.Add(new AudioFilePrompt(() => "/prompts/options.wav"));
        menu.TimeoutPrompts.Add(new AudioFilePrompt(() => "/prompts/noinput.wav"));
        menu.SubsequentPrompts.Add(new AudioFilePrompt(() => "/prompts/options.wav"));
        menu.ValidOptionList.AddRange(['1', '2']);
        menu.Timeout = 300;
        menu.MaxRetryCount = 1;
        return menu;
    }

    // Job: a menu plays its prompts, waits for a digit after they played and takes a valid one.
    [Fact]
    public async Task Menu_plays_its_prompts_and_takes_a_valid_digit()
    {
        using var flow = new TestFlow(host.Module);
        var menu = Menu(flow);
        flow.Root = menu;

        flow.PostStartEvent();
        Assert.Equal(EventResults.Wait, await flow.Next());
        Assert.Equal(["/prompts/welcome.wav", "/prompts/options.wav"], flow.Call.Played.Single());

        flow.FinishPrompt();
        Assert.Equal(EventResults.Wait, await flow.Next());
        flow.PostDTMFReceivedEvent('7');
        Assert.Equal(EventResults.Wait, await flow.Next());
        flow.PostDTMFReceivedEvent('2');
        Assert.Equal(EventResults.MoveToNextComponent, await flow.Next());
        Assert.Equal(MenuComponent.MenuResults.ValidOption, menu.Result);
        Assert.Equal('2', menu.SelectedOption);
        Assert.Contains(flow.Call.Lines, l => l.StartsWith("test-flow - CallFlow.CFD.MenuComponent 'menu' - Digit '7' is invalid"));
    }

    // Silence: the timer armed after the prompts posts a timeout; the menu plays its timeout prompts
    // and tries again, and after the last try it gives up with Timeout.
    [Fact]
    public async Task Menu_without_input_times_out_after_its_retries()
    {
        using var flow = new TestFlow(host.Module);
        var menu = Menu(flow);
        flow.Root = menu;

        flow.PostStartEvent();
        await flow.Next();
        flow.FinishPrompt();
        await flow.Next();
        Assert.Equal(EventResults.Wait, await flow.Next()); // first timeout: retry
        Assert.Equal(["/prompts/noinput.wav", "/prompts/options.wav"], flow.Call.Played[^1]);
        flow.FinishPrompt();
        await flow.Next();
        Assert.Equal(EventResults.MoveToNextComponent, await flow.Next()); // second timeout
        Assert.Equal(MenuComponent.MenuResults.Timeout, menu.Result);
    }

    /// <summary>A designed flow's main part: a menu, then a step by the option taken, then the end.</summary>
    private sealed class MainFlow(string name, ICallflow callflow, CallFlow.ICall myCall, string logHeader, TestFlow flow)
        : AbsUserComponent(name, callflow, myCall, logHeader)
    {
        public MenuComponent Menu;
        protected override void InitializeVariables() => componentVariableMap["count"] = new Variable(0);
        protected override void InitializeComponents()
        {
            Menu = FlowTests.Menu(flow);
            mainFlowComponentList.Add(Menu);
            var increment = flow.Create<IncrementVariableComponent>("count");
            increment.VariableName = "count";
            mainFlowComponentList.Add(increment);
            var data = flow.Create<AttachCallDataComponent>("attach");
            data.DataNameHandler = () => Menu.SelectedOption == '1' ? "public_choice" : "choice";
            data.DataValueHandler = () => Menu.SelectedOption.ToString();
            mainFlowComponentList.Add(data);
            mainFlowComponentList.Add(flow.Create<ExitComponent>("exit"));
            var dropped = flow.Create<DisconnectCallComponent>("drop on error");
            errorFlowComponentList.Add(dropped);
        }
        protected override void GetVariableValues() { }
        public object Count => componentVariableMap["count"].Value;
    }

    // A flow runs its steps in order after the menu, ends the call at its exit step, and a step that
    // fails sends it to its error flow.
    [Theory]
    [InlineData('1', "public_choice")]
    [InlineData('2', null)]
    public async Task A_main_flow_runs_its_steps_and_a_failed_step_goes_to_the_error_flow(char digit, string attached)
    {
        using var flow = new TestFlow(host.Module);
        var leg = new ActiveConnection { CallID = Random.Shared.Next(100000, 999999), Status = ConnectionStatus.Connected };
        leg.Save();
        flow.Call.ID = leg.ID;
        var main = new MainFlow("main", flow, flow.Call, "test-flow", flow);
        flow.Root = main;
        try
        {

        flow.PostStartEvent();
        await flow.Next();
        flow.PostDTMFReceivedEvent(digit);
        var result = await flow.Next();

        Assert.Equal(1, main.Count);
        if (attached != null)
        {
            Assert.Equal(EventResults.Exit, result);
            Assert.Equal(digit.ToString(), flow.Call.Data[attached]);
            Assert.Equal(digit.ToString(), PhoneSystem.Root.GetByID<ActiveConnection>(leg.ID)[attached]);
            Assert.True(flow.Call.Terminated);
        }
        else
        {
            // "choice" lacks the public_ prefix: the attach step throws, the error flow drops the call
            Assert.Empty(flow.Call.Data);
            Assert.True(flow.Call.Dropped);
            Assert.Contains(flow.Call.Lines, l => l.Contains("the Data Name must start with 'public_'"));
        }
        }
        finally
        {
            leg.Delete();
        }
    }
}
