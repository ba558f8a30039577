/*
 * Tests DoorWindowViewModel and DoorParameters. Initialize fills three door types, selects the
 * first and enables OK. The two invert flags flow into SelectedParameters, and choosing another
 * type builds a new parameters object that keeps the current flags. IsValid rejects an empty type
 * name or a negative BonecaGap.
 */
using WelveVia.Core.Models;
using WelveVia.UI.ViewModels;
using Xunit;

namespace WelveVia.Tests;

public class DoorWindowViewModelTests
{
    [Fact]
    public void Initialize_OfereceOsTresTipos_EscolheOPrimeiro_EOkPodeRodar()
    {
        var vm = new DoorWindowViewModel();
        vm.Initialize();

        // Sequence equality, so the order of the three types is checked too.
        Assert.Equal(new[] { "Porta 80cm x 210cm", "Porta 90cm x 210cm", "Porta 100cm x 210cm" }, vm.AvailableDoorTypes);
        Assert.Equal("Porta 80cm x 210cm", vm.SelectedDoorType);
        Assert.True(vm.OkCommand.CanExecute(null));
    }

    [Fact]
    public void Inversoes_ChegamAosParametros_ETrocarOTipoRenovaComAsInversoesAtuais()
    {
        // The flags are set without calling Initialize, yet SelectedParameters already reflects
        // them.
        var vm = new DoorWindowViewModel { InvertOpening = true, InvertHinge = false };
        Assert.True(vm.SelectedParameters.InvertOpening);
        Assert.False(vm.SelectedParameters.InvertHinge);

        DoorParameters anteriores = vm.SelectedParameters;
        vm.SelectedDoorType = "Porta 100cm x 210cm";

        // Changing the type replaces the object instead of mutating it, so a reference taken
        // earlier keeps the old values.
        Assert.NotSame(anteriores, vm.SelectedParameters);
        Assert.Equal("Porta 100cm x 210cm", vm.SelectedParameters.TypeName);
        Assert.True(vm.SelectedParameters.InvertOpening);
        Assert.False(vm.SelectedParameters.InvertHinge);
    }

    [Fact]
    public void Parametros_SemTipoOuComBonecaNegativa_NaoSaoValidos()
    {
        Assert.False(new DoorParameters { TypeName = "", BonecaGap = 0.5 }.IsValid());
        Assert.False(new DoorParameters { TypeName = "Porta", BonecaGap = -0.1 }.IsValid());
        // A gap of zero is the boundary and is valid; only values below zero fail.
        Assert.True(new DoorParameters { TypeName = "Porta", BonecaGap = 0 }.IsValid());
    }
}
