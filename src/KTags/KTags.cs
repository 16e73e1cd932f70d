/*
 * Declares a family of marker classes, mostly named after HTML elements. Each derives from
 * DomElement and adds nothing but a public parameterless constructor with an empty body. All
 * behavior therefore comes from DomElement, and the class itself is the only thing that tells one
 * element kind from another. A new kind is added by copying one line with a new name.
 */
namespace KTags
{
    public class div : DomElement {public div(){}}
    public class span : DomElement {public span(){}}
    /// <summary>
    /// Naming is mixed: Bold, Italic, Underline, Anchor, Paragraph and Strikethrough are PascalCase
    /// words, while the rest keep lowercase tag spellings, so refer to each type by its exact name.
    /// </summary>
    public class Bold : DomElement {public Bold(){}}
    public class Italic : DomElement {public Italic(){}}
    public class Underline : DomElement {public Underline(){}}
    public class em : DomElement {public em(){}}
    public class small : DomElement {public small(){}}
    public class strong : DomElement {public strong(){}}
    public class Anchor : DomElement {public Anchor(){}}
    public class Paragraph : DomElement {public Paragraph(){}}
    public class h1 : DomElement {public h1(){}}
    public class h2 : DomElement {public h2(){}}
    public class h3 : DomElement {public h3(){}}
    public class h4 : DomElement {public h4(){}}
    public class h5 : DomElement {public h5(){}}
    public class ul : DomElement {public ul(){}}
    public class ol : DomElement {public ol(){}}
    public class li : DomElement {public li(){}}
    public class label : DomElement {public label(){}}
    public class button : DomElement {public button(){}}
    /// <summary>
    /// img, br, hr and input are declared like every other class here, and nothing in this file
    /// stops them from being given children.
    /// </summary>
    public class img : DomElement {public img(){}}
    public class canvas : DomElement {public canvas(){}}
    public class svg : DomElement {public svg(){}}
    /// <summary>
    /// The table classes carry no nesting rules; these types do not enforce tr inside tbody inside
    /// table.
    /// </summary>
    public class table : DomElement {public table(){}}
    public class thead : DomElement {public thead(){}}
    public class tbody : DomElement {public tbody(){}}
    public class tr : DomElement {public tr(){}}
    public class td : DomElement {public td(){}}
    public class th : DomElement {public th(){}}
    public class kbd : DomElement {public kbd(){}}
    public class br : DomElement {public br(){}}
    public class form : DomElement {public form(){}}
    public class section : DomElement {public section(){}}
    public class sup : DomElement {public sup(){}}
    public class sub : DomElement {public sub(){}}
    public class summary : DomElement {public summary(){}}
    public class details : DomElement {public details(){}}
    public class hr : DomElement {public hr(){}}
    public class code : DomElement {public code(){}}
    public class pre : DomElement {public pre(){}}
    public class option : DomElement {public option(){}}
    public class mark : DomElement {public mark(){}}
    public class nav : DomElement {public nav(){}}
    public class header : DomElement {public header(){}}
    public class footer : DomElement {public footer(){}}
    public class input : DomElement {public input(){}}
    public class select : DomElement {public select(){}}
    public class textarea : DomElement {public textarea(){}}
    public class time : DomElement {public time(){}}
    public class Strikethrough : DomElement {public Strikethrough(){}}
    public class other : DomElement {public other(){}}
}
