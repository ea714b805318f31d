/*
 * Job 28: the UI components as UXML uses them; ButtonsFooter builds its buttons from its attributes.
 * (TitleHeader, StackView and View are run by the licence window in EditorInspectorTests.)
 */
using System.Linq;
using UnityEngine.UIElements;
using VeldaRa.Components;
using Xunit;

namespace Dalnedex.Tests
{
    public class ComponentsTests : HostedTest
    {
        [Fact]
        public void ButtonsFooterMakesItsButtonsFromUxmlAttributes()
        {
            var l_root = new VisualElement();
            VisualTreeAsset.FromText("<ui:UXML xmlns:ui=\"UnityEngine.UIElements\" xmlns:v=\"VeldaRa.Components\">" +
                "<v:ButtonsFooter name=\"footer\" count=\"3\" button0=\"Ok\" button2=\"Cancel\" /></ui:UXML>", "footer").CloneTree(l_root);
            var l_footer = l_root.Q<ButtonsFooter>("footer");

            Assert.Equal(new[] { "Ok", "Default", "Cancel" }, Enumerable.Range(0, 3).Select(p => l_footer.GetButtonAtIndex(p).text));
            Assert.Null(l_footer.GetButtonAtIndex(3));
            int l_clicks = 0;
            l_footer.AddOnClickActionTo(l_footer.GetButtonAtIndex(2), () => l_clicks++);
            l_footer.GetButtonAtIndex(2).Click();
            Assert.Equal(1, l_clicks);
        }
    }
}
