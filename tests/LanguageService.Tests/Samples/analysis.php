<?php
namespace App;
use Tools\Helper as H;

trait Greets { function hello() {} private function secret() {} }

class Base {
    public $pub; private $priv; static $count; const LIMIT = 10;
    function run() {} private function hidden() {} static function create() {}
    function own() { $this->; }
}

class Kid extends Base {
    use Greets;
    public $toy;
    /** @return Base */
    function parentOf() { return new Base(); }
    function play() { $this->; self::; parent::; }
}

/**
 * Renders a value.
 * @param Kid $child the child
 */
function render($child, $times = 2) { $child->; /** @var Base $local */ $local->; }

$kid = new Kid();
$kid->;
Base::;
$kid->parentOf()->;
$result = render($kid, 3);
$x = re;
$h = new H(); $h->;
$t = new \Tools\Helper(); $t->;
// nothing here

$nobody->;
missing();

namespace Tools;
class Helper { public $tool; static function make() {} }
