using Xunit;

public class ParseTests
{
    [Fact]
    public void Declarations_parse_without_errors_and_a_syntax_error_is_reported_where_it_is() => TestIde.Run(_ =>
    {
        Assert.Empty(TestIde.ParseErrors("declarations.php",
            "<?php\nnamespace App;\n\nclass Greeter {\n    const HELLO = 'Hello';\n    private $name;\n" +
            "    function greet($who) { return self::HELLO . ' ' . $who; }\n}\n\n" +
            "function twice($f) { return function ($x) use ($f) { return $f($f($x)); }; }\n"));

        var error = Assert.Single(TestIde.ParseErrors("error.php", "<?php\nclass A {\n    function f() {\n        $x = ;\n    }\n}\n"));
        Assert.Equal((3, 13), (error.Line, error.Column));
        Assert.Contains("expected", error.Text);
    });
}
