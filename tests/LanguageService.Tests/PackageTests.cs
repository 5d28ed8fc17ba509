using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.PhalangerLanguageService;
using PHP.VisualStudio.PhalangerLanguageService.Immutable;
using Xunit;

public class PackageTests
{
    [Fact]
    public void Package_offers_its_services_and_gets_idle_time() => TestIde.Run(package =>
    {
        // Other packages get the services through the IDE's global provider.
        var language = PhpLanguage.GetInstance();
        Assert.Same(package, language.Site);
        Assert.Same(language.GetProjectRegistry(), Package.GetGlobalService(typeof(SLibraryService)));
        Assert.IsType<DocDataFileResolver>(Package.GetGlobalService(typeof(SDocDataProvider)));

        // Nothing but the idle loop starts the first parse of an opened file: the package's FDoIdle, then PhpLanguage.OnIdle.
        using (var window = new DocumentWindow(typeof(PhpLanguage).GUID, System.IO.Path.GetTempPath() + "idle.php", "<?php echo 1;"))
            Assert.True(window.WaitForParse());
    });
}
