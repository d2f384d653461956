/*
 * Languages a project can be written in; the default value is CSharp.
 */
namespace PelriZa.Domain.Projects;

public enum ProjectLanguage
{
    CSharp,
    Python,
    NodeJs,
    Go,
    Java,
    Rust,
    Php,
    Html
}
