<?php
namespace App;
use Tools\Helper as H;

trait Greets { function hello() {} private function secret() {} }

class Base {
    public $pub; private $priv; static $count; const LIMIT = 10;
    function run() {} private function hidden() {} static function create() {}
    function own() { $this->; }
}

/**
 * @property int $age years
 * @method Kid grow(int $by)
 */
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
function all() { /** @var Kid[] $kids */ foreach ($kids as $one) { $one->; } }

$kid = new Kid();
$kid->;
Base::;
$kid->parentOf()->;
$kid->grow(1)->;
$result = render($kid, 3);
$x = re;
$s = $_SE;
$h = new H(); $h->;
$t = new \Tools\Helper(); $t->;
// nothing here

$nobody->;
missing();
/** @return Kid */ function pick() {}
$got = pick();
function &refs() { static $all = array(); return $all; }
$made = Base::create(); $shared = refs();
$grid[0]->cell[1] = new Kid(); $grid[0]->cell[1]->;
Registry::$items[0] = new Kid(); $list[0] = new Kid(); $list[0]->;
$pack = array(new Kid()); $pack = new Base(); $either = $pack; $either = $pack[0]; $either->;

namespace Tools;
class Helper { public $tool; static function make() {} }
/** @return Helper */ function pick() {}
$got = pick(); $got->;
