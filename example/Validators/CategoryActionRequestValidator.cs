using FluentValidation;
using Melnoren.Example.Requests;

namespace Melnoren.Example.Validators;

public class CategoryActionRequestValidator : AbstractValidator<CategoryActionRequest>
{
    public CategoryActionRequestValidator()
    {
        RuleSet("create", () =>
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Tên danh mục là bắt buộc");
            RuleFor(x => x.Description).MaximumLength(200).WithMessage("Mô tả tối đa 200 ký tự");
        });

        // Updates may leave the name as it is, but not blank it out.
        RuleSet("update", () =>
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Tên danh mục không được để trống");
        });
    }
}
