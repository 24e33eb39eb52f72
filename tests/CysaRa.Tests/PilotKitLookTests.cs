// Tests of PilotKitLook: dimmed and matted shared materials are put back as they were.
using System.Collections.Generic;
using CysaRa.Content;
using UnityEngine;
using Xunit;

namespace CysaRa.Tests
{
    public class PilotKitLookTests
    {
        [Fact]
        public void UndimPutsBackTheColourOfAMaterialListedTwice()
        {
            Material m = new Material((Shader)null);
            m.SetColor("_Color", new Color(0.8f, 0.6f, 0.4f, 1f));
            // Listing one material twice means Dim reaches it twice, so Undim must restore the
            // colour held before the first Dim, not a value already halved.
            PilotKitLook.Undim(PilotKitLook.Dim(new List<Material> { m, m }, 0.5f));
            Assert.Equal(new Color(0.8f, 0.6f, 0.4f, 1f), m.GetColor("_Color"));
        }

        [Fact]
        public void UnroughPutsBackTheGlossOfAMaterialListedTwice()
        {
            Material m = new Material((Shader)null);
            m.SetFloat("_Glossiness", 0.7f);
            // As with Dim, the duplicate entry means Unrough must restore the 0.7 gloss set before
            // any Rough, not an already roughened value.
            PilotKitLook.Unrough(PilotKitLook.Rough(new List<Material> { m, m }));
            Assert.Equal(0.7f, m.GetFloat("_Glossiness"));
        }
    }
}
